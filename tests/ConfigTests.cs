/*
 * Tests the launch configuration's loading, overlaying and saving, the command-line flag parser,
 * server address rules and the collected system information. Each test inherits KioskTest, which
 * gives it a fresh temporary folder and sets the environment variable named by
 * StringTable.GetText5() to it. Tests run one at a time because they change process-wide
 * environment variables and shared files.
 */
using TextResources;
using Xunit;

namespace Kiosk.Tests;

public class ConfigTests : KioskTest
{
    [Fact]
    public void LoadOverlaysTheUsersAddressAndSaveAllWritesOneCopy()
    {
        // Without a development folder: the machine folder and this user's folder.
        Environment.SetEnvironmentVariable(StringTable.GetText5(), null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        string machineFile = Path.Combine(LaunchConfig.MachineDir, "my.config");
        // The machine file lives outside the test folder, so its old contents are kept here and
        // put back in the finally block, or the file is deleted if it did not exist.
        string? saved = File.Exists(machineFile) ? File.ReadAllText(machineFile) : null;
        try
        {
            Directory.CreateDirectory(LaunchConfig.MachineDir);
            Directory.CreateDirectory(LaunchConfig.UserDir);
            File.WriteAllText(machineFile, "{\"serverUrl\":\"https://machine.example\",\"systemVolumePercent\":30}");
            // The user file's address has spaces and trailing slashes, and its volume is 80. The
            // asserts show that the address is normalized and overrides the machine's, while the
            // volume stays at the machine's 30.
            File.WriteAllText(Path.Combine(LaunchConfig.UserDir, "my.config"), "{\"serverUrl\":\"  https://user.example// \",\"systemVolumePercent\":80}");

            var config = LaunchConfig.Load();
            Assert.Equal("https://user.example", config.ServerUrl);
            Assert.Equal(30, config.SystemVolumePercent);

            File.Delete(Path.Combine(LaunchConfig.UserDir, "my.config"));
            config.ServerUrl = "https://saved.example";
            // With the user file deleted, SaveAll writes only the machine file and does not
            // recreate the user copy.
            config.SaveAll();
            Assert.Contains("saved.example", File.ReadAllText(machineFile));
            Assert.False(File.Exists(Path.Combine(LaunchConfig.UserDir, "my.config")));
        }
        finally
        {
            if (saved == null) File.Delete(machineFile); else File.WriteAllText(machineFile, saved);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }

    [Fact]
    public void MissingOrCorruptFilesGiveDefaults()
    {
        Assert.Equal(100, LaunchConfig.Load().SystemVolumePercent);
        Assert.Null(LaunchConfig.LoadMachine());

        // Corrupt JSON in the test folder is not an error: Load falls back to an empty address and
        // a volume of 100.
        File.WriteAllText(Path.Combine(Dir, "my.config"), "{ not json");
        var config = LaunchConfig.Load();
        Assert.Equal("", config.ServerUrl);
        Assert.Equal(100, config.SystemVolumePercent);
    }

    [Fact]
    public void ParseFindsFlagsAnywhereAndTheIdAfterItsFlag()
    {
        // Flags match regardless of case and position, and the stray "x" is ignored. The fields
        // are windowed, mute, setup and the process id, as in Player's constructor.
        var options = LaunchOptions.Parse(["x", "--MUTE", "--wait-pid", "4120", "--Windowed"]);
        Assert.Equal(new LaunchOptions(true, true, false, 4120), options);
        Assert.True(LaunchOptions.Parse(["--setup"]).Setup);
        // A missing or non-numeric id gives null rather than an exception.
        Assert.Null(LaunchOptions.Parse(["--wait-pid"]).WaitForPid);
        Assert.Null(LaunchOptions.Parse(["--wait-pid", "abc"]).WaitForPid);
    }

    [Fact]
    public void ServerAddressRules()
    {
        // A bare host gains https. Surrounding spaces and trailing slashes are removed.
        Assert.Equal("https://kiosk.example", LaunchConfig.NormalizeServerUrl(" kiosk.example/ "));
        Assert.Equal("http://127.0.0.1:8080", LaunchConfig.NormalizeServerUrl("http://127.0.0.1:8080//"));
        Assert.Equal("", LaunchConfig.NormalizeServerUrl("  "));

        Assert.True(LaunchConfig.IsValidServerUrl("https://kiosk.example"));
        Assert.True(LaunchConfig.IsValidServerUrl("http://localhost:8080"));
        Assert.True(LaunchConfig.IsValidServerUrl("http://" + StringTable.GetText11()));
        // Plain http is accepted only for the loopback-style hosts above, not for kiosk.example.
        Assert.False(LaunchConfig.IsValidServerUrl("http://kiosk.example"));
        Assert.False(LaunchConfig.IsValidServerUrl("ftp://kiosk.example"));
        Assert.False(LaunchConfig.IsValidServerUrl("kiosk.example"));
    }

    [Fact]
    public void SystemInfoReportsUptimeDiskAndMemory()
    {
        var info = BrowserInfo.CollectSystemInfo(new LaunchConfig { ServerUrl = "https://kiosk.example" }, "1.0");

        Assert.Equal(StringTable.GetText238(), info[StringTable.GetText237()]);
        Assert.Equal("https://kiosk.example", info[StringTable.GetText243()]);
        // The uptime is read before this assert, so its upper bound is the current TickCount64 in
        // seconds, and up to 2 seconds may have passed.
        Assert.InRange((long)info[StringTable.GetText241()], Environment.TickCount64 / 1000 - 2, Environment.TickCount64 / 1000);
        Assert.IsType<int>(info[StringTable.GetText242()]);
        Assert.True((double)info[StringTable.GetText245()] > 0);
        Assert.True((long)info[StringTable.GetText246()] >= (long)info[StringTable.GetText247()]);
        Assert.True((long)info[StringTable.GetText247()] > 0);
    }
}
