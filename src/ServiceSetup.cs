using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Kiosk;
using Microsoft.Win32;
using TextResources;

namespace ZenbeTix.Windows;

/// Installs, updates and removes the program and its service; an install runs elevated.
internal static class ServiceSetup
{
    /// The flags that InstallDialog's arguments carry (StringTable 292 and 293).
    const string ServerFlag = "--server";
    const string KioskUserFlag = "--kiosk-user";
    const string VersionKey = @"Software\ZenbeTix";
    const string VersionValue = "Version";

    public static string AppVersion => Program.Version;

    /// %ProgramFiles%\ZenbeTix.
    static string InstallDir =>
        Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZenbeTix"));

    static string SourceDir => Path.GetDirectoryName(Environment.ProcessPath)!;

    /// True when this process runs from the install folder.
    public static bool RunningInstalled =>
        string.Equals(SourceDir, InstallDir, StringComparison.OrdinalIgnoreCase);

    /// The version that the last install recorded, or null when none is installed.
    public static string? InstalledVersion
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(VersionKey);
            return key?.GetValue(VersionValue) as string;
        }
    }

    /// The text as one command-line argument.
    public static string QuotePath(string text) =>
        StringTable.GetText20() + text.Replace(StringTable.GetText20(), "\\\"") + StringTable.GetText20();

    /// Starts this exe again, elevated, with the arguments; false when elevation was refused.
    public static bool RelaunchElevated(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            return true;
        }
        catch (Win32Exception ex)
        {
            FileLogger.Error("elevated relaunch refused", ex);
            return false;
        }
    }

    /// The server address (the argument after --server, or null) and whether the kiosk-user
    /// option is set, as InstallDialog builds them. An update passes neither.
    public static (string? ServerUrl, bool KioskUser) ReadArguments(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals(ServerFlag, StringComparison.OrdinalIgnoreCase));
        string? serverUrl = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        return (serverUrl, Array.Exists(args, a => a.Equals(KioskUserFlag, StringComparison.OrdinalIgnoreCase)));
    }

    /// The elevated install or update: saves the address (and this account as the kiosk user
    /// when asked) into the machine config, copies the program into the install folder, creates
    /// the service when it is missing, and starts it. 0 on success; a failure is shown and gives 1.
    public static int Run(string[] args)
    {
        FileLogger.StartSession("install");
        try
        {
            var (serverUrl, kioskUser) = ReadArguments(args);
            var config = LaunchConfig.LoadMachine() ?? new LaunchConfig();
            if (serverUrl != null)
                config.ServerUrl = serverUrl;
            if (kioskUser)
                config.KioskUser = Environment.UserName;
            config.Save(LaunchConfig.MachineDir);

            bool update = StartupRegistry.ServiceInstalled;
            if (update)
                ServiceControl("stop");

            if (!RunningInstalled)
                CopyWhenReleased(SourceDir, InstallDir);

            string exe = Path.Combine(InstallDir, Path.GetFileName(Environment.ProcessPath!));
            if (!update)
                CheckServiceControl(ServiceControl("create", $" binPath= {QuotePath(QuotePath(exe) + " " + StringTable.GetText248())} start= auto"), "create");
            CheckServiceControl(ServiceControl("start"), "start");

            using (var key = Registry.LocalMachine.CreateSubKey(VersionKey))
                key.SetValue(VersionValue, AppVersion, RegistryValueKind.String);

            FileLogger.Info($"Installed {AppVersion} into {InstallDir}");
            return 0;
        }
        catch (Exception ex)
        {
            return Fail("install", ex);
        }
    }

    /// Stops and deletes the service and removes the Run entry, the installed files and the
    /// recorded version. 0 on success; a failure is shown and gives 1.
    public static int Uninstall()
    {
        FileLogger.StartSession("uninstall");
        try
        {
            if (StartupRegistry.ServiceInstalled)
            {
                ServiceControl("stop");
                CheckServiceControl(ServiceControl("delete"), "delete");
            }

            StartupRegistry.RemoveAutostart();
            if (Directory.Exists(InstallDir) && !RunningInstalled)
                Directory.Delete(InstallDir, recursive: true);
            Registry.LocalMachine.DeleteSubKeyTree(VersionKey, throwOnMissingSubKey: false);

            FileLogger.Info("Uninstalled");
            return 0;
        }
        catch (Exception ex)
        {
            return Fail("uninstall", ex);
        }
    }

    /// Runs sc.exe with the command for this program's service and gives its exit code.
    static int ServiceControl(string command, string more = "")
    {
        string arguments = $"{command} {StringTable.GetText6()}{more}";
        using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
        process.WaitForExit();
        FileLogger.Info($"sc.exe {arguments}: exit code {process.ExitCode}");
        return process.ExitCode;
    }

    static void CheckServiceControl(int exitCode, string command)
    {
        if (exitCode != 0)
            throw new InvalidOperationException($"sc.exe {command} failed with exit code {exitCode}");
    }

    /// Copies the program, retrying for a while as a stopping service may still hold its files.
    static void CopyWhenReleased(string source, string target)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                CopyDirectory(source, target);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        foreach (string directory in Directory.GetDirectories(source))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    static int Fail(string what, Exception ex)
    {
        FileLogger.Error(what + " failed", ex);
        MessageBox.Show(ex.Message, StringTable.GetText6(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
    }
}
