/*
 * Checks the installer side of the player. It covers how the setup arguments are parsed, that
 * uninstalling clears the Run entry, the install folder and the stored version, and that the setup
 * dialog saves only an address it accepts. The registry and the working directory are changed for
 * real; the entries are removed by Uninstall and the directory is restored in the finally block.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using TextResources;
using Xunit;
using ZenbeTix.Windows;

namespace Kiosk.Tests;

public class ServiceSetupTests : KioskTest
{
    [Fact]
    public void RunReadsTheDialogsArguments()
    {
        // The argument strings are split on spaces with empty pieces dropped, as a command line
        // would arrive in args.
        string[] Split(string arguments) => arguments.Split([' '], StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(("https://kiosk.example", true),
            ServiceSetup.ReadArguments(Split(StringTable.GetText292() + "https://kiosk.example" + StringTable.GetText293())));
        Assert.Equal(("https://kiosk.example", false),
            ServiceSetup.ReadArguments(Split(StringTable.GetText292() + "https://kiosk.example" + StringTable.GetText12())));
        // Without an address the result is (null, false).
        Assert.Equal(((string?)null, false), ServiceSetup.ReadArguments(Split(StringTable.GetText253())));
    }

    [Fact]
    public void UninstallRemovesTheRunEntryFilesAndVersion()
    {
        string workingDir = Environment.CurrentDirectory;
        try
        {
            // Under Mono the install folder lies under the working directory.
            Environment.CurrentDirectory = Dir;
            Directory.CreateDirectory(Path.Combine(Dir, "ZenbeTix"));
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\ZenbeTix"))
                key.SetValue("Version", "0.0.9");
            using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue("ZenbeTix", "\"player.exe\"");
            Assert.Equal("0.0.9", ServiceSetup.InstalledVersion);
            // The test's own process does not count as running from the install.
            Assert.False(ServiceSetup.RunningInstalled);

            // Zero is the success code that Uninstall returns.
            Assert.Equal(0, ServiceSetup.Uninstall());

            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run?.GetValue("ZenbeTix"));
            Assert.False(Directory.Exists(Path.Combine(Dir, "ZenbeTix")));
            Assert.Null(ServiceSetup.InstalledVersion);
        }
        finally
        {
            // Restoring the working directory keeps later tests from resolving paths under this
            // test's deleted folder.
            Environment.CurrentDirectory = workingDir;
        }
    }

    [Fact]
    public void ApplySavesOnlyAValidAddress()
    {
        using var dialog = Ui.Run(() =>
        {
            var form = new InstallDialog(new LaunchConfig());
            form.Show();
            return form;
        });
        var panel = Ui.Run(() => dialog.Controls[0]);
        var box = Ui.Run(() => panel.Controls.OfType<TextBox>().Single());
        var confirm = Ui.Run(() => panel.Controls.OfType<Button>().Single());

        Ui.Run(() =>
        {
            // The warning about the address is closed as soon as it shows.
            var closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != dialog).ToList())
                    form.Close();
                closer.Dispose();
            };
            closer.Start();
            box.Text = "http://kiosk.example";
            confirm.PerformClick();
        });
        // An http address is refused: no config file is written, and the dialog stays open with no
        // result.
        Assert.False(File.Exists(Path.Combine(Dir, "my.config")));
        Assert.Equal(DialogResult.None, Ui.Run(() => dialog.DialogResult));

        Ui.Run(() =>
        {
            box.Text = "kiosk.example/";
            confirm.PerformClick();
        });
        Assert.Equal(DialogResult.OK, Ui.Run(() => dialog.DialogResult));
        // The accepted address is saved with https added and the trailing slash dropped.
        Assert.Equal("https://kiosk.example", LaunchConfig.Load().ServerUrl);
    }
}
