/*
 * Registers, checks and removes a per-user start-at-login entry in the current user's Run registry
 * key. The entry's value is the quoted path of the running executable followed by --tray.
 * IsEnabled only reads the key. Enable creates the key when needed and overwrites the value, and
 * Disable deletes the value. EnsureEnabled calls Enable only when the stored command differs from
 * the current one. Registry failures become false returns or log lines rather than exceptions.
 */
using System;
using Microsoft.Win32;
using FenbeBex.Logging;

namespace FenbeBex.Config;

/// <summary>
/// Run-at-login through the per-user Run key — HKCU needs no elevation.
/// </summary>
public static class AutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ZalralioBizConnector";

    /// <summary>
    /// ProcessPath can be null, so the path the application reports for itself is used instead.
    /// </summary>
    private static string ExePath => Environment.ProcessPath ?? System.Windows.Forms.Application.ExecutablePath;
    /// <summary>
    /// The quotes keep a path that contains spaces together as one argument when the command line
    /// is parsed at login.
    /// </summary>
    private static string RunCommand => "\"" + ExePath + "\" --tray";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // A missing key, a non-string value and an empty string all count as disabled.
            return key?.GetValue(ValueName) is string cmd && cmd.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool Enable()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            key.SetValue(ValueName, RunCommand, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Error("AutoStart enable failed", ex);
            return false;
        }
    }

    public static bool Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing key (null) or a missing value still returns true, so calling Disable twice
            // is harmless.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Error("AutoStart disable failed", ex);
            return false;
        }
    }

    /// <summary>Writes the Run entry whenever it is missing or does not point at the current executable,
    /// so a moved or reinstalled agent still starts at login.</summary>
    public static void EnsureEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            var cur = key?.GetValue(ValueName) as string;
            // The comparison ignores case. A missing entry gives null, which never matches, so
            // Enable runs. Enable logs its own failures.
            if (!string.Equals(cur, RunCommand, StringComparison.OrdinalIgnoreCase)) Enable();
        }
        catch (Exception ex)
        {
            FileLog.Warn("AutoStart ensure failed: " + ex.Message);
        }
    }
}
