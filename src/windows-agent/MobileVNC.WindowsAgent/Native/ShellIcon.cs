/*
 * Declares the shell32 entry points for getting file icon handles. SHGetFileInfoW fills an
 * SHFILEINFOW record, and ExtractIconExW pulls icons by index out of a file.
 */
using System.Runtime.InteropServices;

namespace MobileVNC.WindowsAgent.Native;

/// <summary>
/// shell32 P/Invoke declarations for reading file icons.
/// </summary>
internal static class Shell32
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFOW
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// Fixed-width Unicode buffers marshalled inline, 260 and 80 chars, so the struct size
        /// passed as cbSizeFileInfo must match this layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    public const uint SHGFI_ICON = 0x000000100;
    public const uint SHGFI_SMALLICON = 0x000000001;
    /// <summary>
    /// Zero, so OR-ing it with SHGFI_ICON changes nothing; the large icon is what you get when
    /// SHGFI_SMALLICON is absent.
    /// </summary>
    public const uint SHGFI_LARGEICON = 0x000000000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SHGetFileInfoW(string pszPath, uint dwFileAttributes, ref SHFILEINFOW psfi, uint cbSizeFileInfo, uint uFlags);

    /// <summary>
    /// SetLastError lets callers read Marshal.GetLastWin32Error after a failed extraction.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int ExtractIconExW(string lpszFile, int nIconIndex, out IntPtr phiconLarge, out IntPtr phiconSmall, int nIcons);
}
