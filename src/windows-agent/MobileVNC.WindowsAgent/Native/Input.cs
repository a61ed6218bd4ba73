/*
 * Declares the Win32 structures passed to SendInput. In INPUT, the Type tag tells the OS whether
 * to read the mouse or the keyboard member of INPUTUNION; the two members overlap at offset 0.
 * POINT holds a pair of integer coordinates.
 */
using System.Runtime.InteropServices;

namespace MobileVNC.WindowsAgent.Native;

/// <summary>
/// Win32 INPUT structure for SendInput.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct INPUT
{
    public uint Type;
    public INPUTUNION Data;
}

[StructLayout(LayoutKind.Explicit)]
public struct INPUTUNION
{
    /// <summary>
    /// Both members start at offset 0, so writing one overwrites the other. The union is as large
    /// as its bigger member.
    /// </summary>
    [FieldOffset(0)]
    public MOUSEINPUT Mouse;
    [FieldOffset(0)]
    public KEYBDINPUT Keyboard;
}

public struct MOUSEINPUT
{
    public int Dx;
    public int Dy;
    public uint MouseData;
    public uint Flags;
    public uint Time;
    public IntPtr ExtraInfo;
}

public struct KEYBDINPUT
{
    public ushort VirtualKey;
    public ushort ScanCode;
    public uint Flags;
    public uint Time;
    public IntPtr ExtraInfo;
}

/// <summary>
/// POINT structure
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    public int X;
    public int Y;
}
