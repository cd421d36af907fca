using System;
using Microsoft.Win32;
using TextResources;

namespace Kiosk;

/// <summary>
/// The Windows "Run at sign-in" entry
/// (HKCU\Software\Microsoft\Windows\CurrentVersion\Run\ZenbeTix = "&lt;path to ZenbeTix.exe&gt;").
///
/// With the service installed, autorun is the service's job, so the Run entry is removed;
/// without the service, the entry follows the On/Off state and nothing else. The effective
/// state is recomputed on every call.
///
/// HKCU, not HKLM: HKCU needs no elevation.
/// </summary>
internal static class StartupRegistry
{
    const string RunKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string SettingsKeyPath = "Software\\ZenbeTix";
    const string RunValueName = "ZenbeTix";

    public static bool ServiceInstalled
    {
        get
        {
            // Only the presence of the service key counts, not whether the service runs.
            using var serviceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ZenbeTix");
            return serviceKey != null;
        }
    }

    /// <summary>The kiosk On/Off — drives the Run entry when no service is installed.</summary>
    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath);
            // A missing key, a missing value or a non-DWORD value all read as on; only a stored 0
            // is off.
            return key?.GetValue("Enabled") is not int value || value != 0; // default on
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath);
                key.SetValue("Enabled", value ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception ex) { FileLogger.Error("store the On/Off state", ex); }
            // Runs even if storing failed, so the Run entry follows whatever Enabled then reads
            // back.
            ApplyAutostart();
        }
    }

    /// <summary>Drops the Run entry without touching the On/Off state.</summary>
    public static void RemoveAutostart() {
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key or value is a no-op.
            runKey?.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) { FileLogger.Error("remove ZenbeTix from Windows autostart", ex); }
    }

    /// <summary>
    /// Makes the Run entry match the effective state: with the service installed any Run entry
    /// goes; otherwise the entry exists exactly while Enabled, pointing at the current exe.
    /// Never throws — a failed registry write is logged.
    /// </summary>
    public static void ApplyAutostart() {
        try
        {
            // CreateSubKey makes the Run key if absent, so the key is never null here.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (Enabled && !ServiceInstalled) {
                string newValue = StringTable.GetText20() + Environment.ProcessPath + StringTable.GetText20();
                // Rewrites only when the stored path differs beyond letter case; a non-string
                // value counts as different.
                if (!String.Equals(runKey.GetValue(RunValueName) as string, newValue, StringComparison.OrdinalIgnoreCase)) {
                    runKey.SetValue(RunValueName, newValue, RegistryValueKind.String);
                    FileLogger.Info(nameof(StartupRegistry) + "Reconcile set key" + newValue);
                }
            } else if (runKey.GetValue(RunValueName) != null) {
                runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
                FileLogger.Info(nameof(StartupRegistry) + "reconciled");
            }
        }
        catch (Exception ex) { FileLogger.Error("reconcile the Windows autostart entry", ex); }
    }
}
