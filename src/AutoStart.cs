using Microsoft.Win32;
using Teltalin.Core;

namespace Teltalin;

/// <summary>Spúšťanie pri štarte Windows cez hodnotu v HKCU\...\Run.</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Teltalin";

    private static string Command => $"\"{Environment.ProcessPath}\" --autostart";

    public static bool IsEnabled => Read() != null;

    public static void Set(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                key.SetValue(ValueName, Command);
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Spúšťanie pri štarte Windows sa nepodarilo nastaviť", ex);
        }
    }

    /// <summary>Rewrites a value that no longer starts this exe, e.g. after the exe was moved.</summary>
    public static void Refresh()
    {
        string? command = Read();
        if (command != null && !string.Equals(command, Command, StringComparison.OrdinalIgnoreCase))
        {
            Log.Info("Spúšťanie pri štarte Windows ukazovalo na inú cestu: " + command);
            Set(true);
        }
    }

    private static string? Read()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) as string;
        }
        catch (Exception ex)
        {
            Log.Warn("Spúšťanie pri štarte Windows sa nepodarilo prečítať: " + ex.Message);
            return null;
        }
    }
}
