namespace MobileVNC.WindowsAgent.Input;

public static class KeyCodeMapper
{
    // Virtual key codes (VK_*)
    public const ushort VK_BACK = 0x08;
    public const ushort VK_TAB = 0x09;
    public const ushort VK_RETURN = 0x0D;
    public const ushort VK_SHIFT = 0x10;
    public const ushort VK_CONTROL = 0x11;
    public const ushort VK_MENU = 0x12;  // Alt
    public const ushort VK_PAUSE = 0x13;
    public const ushort VK_CAPITAL = 0x14;
    public const ushort VK_ESCAPE = 0x1B;
    public const ushort VK_SPACE = 0x20;
    public const ushort VK_PRIOR = 0x21; // Page Up
    public const ushort VK_NEXT = 0x22;  // Page Down
    public const ushort VK_END = 0x23;
    public const ushort VK_HOME = 0x24;
    public const ushort VK_LEFT = 0x25;
    public const ushort VK_UP = 0x26;
    public const ushort VK_RIGHT = 0x27;
    public const ushort VK_DOWN = 0x28;
    public const ushort VK_INSERT = 0x2D;
    public const ushort VK_DELETE = 0x2E;
    public const ushort VK_LWIN = 0x5B;
    public const ushort VK_RWIN = 0x5C;
    public const ushort VK_NUMPAD0 = 0x60;
    public const ushort VK_MULTIPLY = 0x6A;
    public const ushort VK_ADD = 0x6B;
    public const ushort VK_SUBTRACT = 0x6D;
    public const ushort VK_DECIMAL = 0x6E;
    public const ushort VK_DIVIDE = 0x6F;
    public const ushort VK_F1 = 0x70;
    public const ushort VK_NUMLOCK = 0x90;
    public const ushort VK_SCROLL = 0x91;
    public const ushort VK_LSHIFT = 0xA0;
    public const ushort VK_RSHIFT = 0xA1;
    public const ushort VK_LCONTROL = 0xA2;
    public const ushort VK_RCONTROL = 0xA3;
    public const ushort VK_LMENU = 0xA4;
    public const ushort VK_RMENU = 0xA5;

    public static ushort ModifierToVK(string modifier) => modifier.ToLowerInvariant() switch
    {
        "shift" => VK_SHIFT,
        "control" or "ctrl" => VK_CONTROL,
        "alt" => VK_MENU,
        "command" or "meta" or "win" => VK_LWIN,
        _ => 0
    };

    /// <summary>
    /// Converts a JavaScript keyCode to a Windows virtual key code.
    /// </summary>
    public static ushort Map(int jsKeyCode) => jsKeyCode switch
    {
        // Letters A-Z (JS 65-90 → VK_A-VK_Z 0x41-0x5A)
        >= 65 and <= 90 => (ushort)(0x41 + (jsKeyCode - 65)),

        // Numbers 0-9 (JS 48-57 → VK_0-VK_9 0x30-0x39)
        >= 48 and <= 57 => (ushort)(0x30 + (jsKeyCode - 48)),

        // Numpad 0-9 (JS 96-105 → VK_NUMPAD0-NUMPAD9 0x60-0x69)
        >= 96 and <= 105 => (ushort)(VK_NUMPAD0 + (jsKeyCode - 96)),

        // Numpad operators
        106 => VK_MULTIPLY, // *
        107 => VK_ADD, // +
        109 => VK_SUBTRACT, // -
        110 => VK_DECIMAL, // .
        111 => VK_DIVIDE, // /

        // F-keys (JS 112-123 → VK_F1-VK_F12 0x70-0x7B)
        >= 112 and <= 123 => (ushort)(VK_F1 + (jsKeyCode - 112)),

        // Backspace
        8 => VK_BACK,

        // Tab
        9 => VK_TAB,

        // Enter
        13 => VK_RETURN,

        // Shift
        16 => VK_SHIFT,

        // Control
        17 => VK_CONTROL,

        // Alt
        18 => VK_MENU,

        // Pause
        19 => VK_PAUSE,

        // Caps Lock
        20 => VK_CAPITAL,

        // Escape
        27 => VK_ESCAPE,

        // Space
        32 => VK_SPACE,

        // Page Up
        33 => VK_PRIOR,

        // Page Down
        34 => VK_NEXT,

        // End
        35 => VK_END,

        // Home
        36 => VK_HOME,

        // Arrow keys
        37 => VK_LEFT, // Left
        38 => VK_UP, // Up
        39 => VK_RIGHT, // Right
        40 => VK_DOWN, // Down

        // Insert
        45 => VK_INSERT,

        // Delete
        46 => VK_DELETE,

        // Meta/Win
        91 => VK_LWIN,
        92 => VK_RWIN,

        // Num Lock, Scroll Lock
        144 => VK_NUMLOCK,
        145 => VK_SCROLL,

        // Semicolon
        186 => 0xBA,
        // Equal
        187 => 0xBB,
        // Comma
        188 => 0xBC,
        // Minus
        189 => 0xBD,
        // Period
        190 => 0xBE,
        // Slash
        191 => 0xBF,
        // Backquote (Grave)
        192 => 0xC0,
        // Bracket left
        219 => 0xDB,
        // Backslash
        220 => 0xDC,
        // Bracket right
        221 => 0xDD,
        // Quote
        222 => 0xDE,

        _ => 0 // unmapped
    };
}
