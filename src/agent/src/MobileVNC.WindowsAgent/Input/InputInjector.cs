using System.Runtime.InteropServices;
using MobileVNC.WindowsAgent.Core;
using MobileVNC.WindowsAgent.Native;

namespace MobileVNC.WindowsAgent.Input;

/// <summary>
/// Injects the phone's mouse and keyboard input through SendInput.
/// Points are in the pixels of the window's frames, i.e. relative to the window's top-left.
/// </summary>
public sealed class InputInjector
{
    private const uint INPUT_MOUSE = 0;
    private const uint INPUT_KEYBOARD = 1;

    private const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    private const uint MOUSEEVENTF_LEFTUP = 0x0004;
    private const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    private const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_HWHEEL = 0x1000;

    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;

    // ── Mouse ──

    public void Click(int windowId, double x, double y)
    {
        if (MoveTo(windowId, x, y))
            Send(Mouse(MOUSEEVENTF_LEFTDOWN), Mouse(MOUSEEVENTF_LEFTUP));
    }

    public void DoubleClick(int windowId, double x, double y)
    {
        if (MoveTo(windowId, x, y))
            Send(Mouse(MOUSEEVENTF_LEFTDOWN), Mouse(MOUSEEVENTF_LEFTUP), Mouse(MOUSEEVENTF_LEFTDOWN), Mouse(MOUSEEVENTF_LEFTUP));
    }

    public void RightClick(int windowId, double x, double y)
    {
        if (MoveTo(windowId, x, y))
            Send(Mouse(MOUSEEVENTF_RIGHTDOWN), Mouse(MOUSEEVENTF_RIGHTUP));
    }

    /// <summary>
    /// Wheel input at (x, y); positive deltaY scrolls down and positive deltaX right, as a browser's wheel event.
    /// </summary>
    public void Scroll(int windowId, double x, double y, double deltaX, double deltaY)
    {
        if (!MoveTo(windowId, x, y)) return;
        if (deltaY != 0) Send(Mouse(MOUSEEVENTF_WHEEL, (int)Math.Round(-deltaY)));
        if (deltaX != 0) Send(Mouse(MOUSEEVENTF_HWHEEL, (int)Math.Round(deltaX)));
    }

    public void Drag(int windowId, double startX, double startY, double endX, double endY)
    {
        if (!MoveTo(windowId, startX, startY)) return;
        Send(Mouse(MOUSEEVENTF_LEFTDOWN));
        MoveTo(windowId, endX, endY);
        Send(Mouse(MOUSEEVENTF_LEFTUP));
    }

    // ── Keyboard ──

    /// <summary>
    /// Presses the modifiers, then the key mapped from a JavaScript keyCode, and releases them in reverse.
    /// An unmapped key sends nothing.
    /// </summary>
    public void Keystroke(int keyCode, List<string> modifiers)
    {
        var vk = KeyCodeMapper.Map(keyCode);
        if (vk == 0) return;

        var mods = modifiers.Select(KeyCodeMapper.ModifierToVK).Where(m => m != 0).ToList();
        var inputs = new List<INPUT>();
        inputs.AddRange(mods.Select(m => Key(m, 0, 0)));
        inputs.Add(Key(vk, 0, 0));
        inputs.Add(Key(vk, 0, KEYEVENTF_KEYUP));
        inputs.AddRange(Enumerable.Reverse(mods).Select(m => Key(m, 0, KEYEVENTF_KEYUP)));
        Send(inputs.ToArray());
    }

    /// <summary>
    /// Sends each character as Unicode key input.
    /// </summary>
    public void TypeText(string text)
    {
        foreach (var c in text)
            Send(Key(0, c, KEYEVENTF_UNICODE), Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
    }

    // ── SendInput ──

    private static bool MoveTo(int windowId, double x, double y)
    {
        if (!User32.GetWindowRect(new IntPtr(windowId), out var rect))
        {
            AgentLogger.Warn($"[InputInjector] Window {windowId} not found");
            return false;
        }
        return User32.SetCursorPos(rect.Left + (int)Math.Round(x), rect.Top + (int)Math.Round(y));
    }

    private static INPUT Mouse(uint flags, int data = 0) => new()
    {
        Type = INPUT_MOUSE,
        Data = new INPUTUNION { Mouse = new MOUSEINPUT { Flags = flags, MouseData = unchecked((uint)data) } },
    };

    private static INPUT Key(ushort vk, ushort scanCode, uint flags) => new()
    {
        Type = INPUT_KEYBOARD,
        Data = new INPUTUNION { Keyboard = new KEYBDINPUT { VirtualKey = vk, ScanCode = scanCode, Flags = flags } },
    };

    private static void Send(params INPUT[] inputs)
    {
        var sent = User32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
        if (sent != inputs.Length)
            AgentLogger.Error($"[InputInjector] SendInput sent {sent} of {inputs.Length} inputs (error {Marshal.GetLastWin32Error()})");
    }
}
