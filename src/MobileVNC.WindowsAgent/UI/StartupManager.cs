/*
 * Turns launching at sign-in on or off by adding or removing one named value, holding the
 * executable's path, under the current user's Run registry key.
 */
using Microsoft.Win32;

namespace MobileVNC.WindowsAgent.UI;

/// <summary>
/// Manages the "Start with Windows" auto-startup setting.
/// Uses HKCU\Software\Microsoft\Windows\CurrentVersion\Run registry key.
/// </summary>
internal static class StartupManager
{
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RegKey = "MobileVNC";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegPath);
        // Presence of the value alone counts as enabled; its content is not checked.
        return key?.GetValue(RegKey) is not null;
    }

    public static void Enable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegPath, true);
        var exePath = System.Windows.Forms.Application.ExecutablePath;
        if (exePath is not null)
            key?.SetValue(RegKey, exePath);
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegPath, true);
        // Passing false means a missing value is ignored rather than throwing.
        key?.DeleteValue(RegKey, false);
    }
}
