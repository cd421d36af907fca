using System.Reflection;
using TextResources;
using Xunit;
using ZenbeTix.Windows;

namespace Kiosk.Tests;

public class WindowsTests : KioskTest
{
    [Fact]
    public void EnforceSetsTheVolumeThatCurrentReads()
    {
        SystemVolume.Enforce(40);
        Assert.Equal(40, SystemVolume.Current());
        SystemVolume.Enforce(73);
        Assert.Equal(73, SystemVolume.Current());
    }

    [Fact]
    public void LaunchInSessionStartsTheProgramInTheConsoleSession()
    {
        string marker = Path.Combine(Dir, "started");
        uint session = NativeMethods.WTSGetActiveConsoleSessionId();

        // The marker appears only if the shell really ran, and the loop waits up to 5 s for it.
        Assert.True(NativeMethods.LaunchInSession(session, "/bin/sh", $"-c \"echo ok > {marker}\"", out string message), message);
        for (int i = 0; i < 100 && !File.Exists(marker); i++)
            Thread.Sleep(50);
        Assert.True(File.Exists(marker));

        // A session five past the console's makes the launch fail, and the message names the
        // WTSQueryUserToken step.
        Assert.False(NativeMethods.LaunchInSession(session + 5, "/bin/sh", "", out message));
        Assert.Contains("WTSQueryUserToken", message);
    }

    [Fact]
    public void WorkerLaunchesAtMostSixTimesInTwoMinutes()
    {
        FileLogger.StartSession(StringTable.GetText268());
        var worker = new WorkerService();
        var tick = typeof(WorkerService).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var launchTimes = (Queue<DateTime>)typeof(WorkerService).GetField("launchTimes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(worker)!;

        for (int i = 0; i < 7; i++)
            tick.Invoke(worker, ["/bin/true"]);
        // Seven ticks give six recorded launches, because the seventh is refused.
        Assert.Equal(6, launchTimes.Count);

        // The two oldest launches leave the two-minute window, so two more are allowed.
        var times = launchTimes.ToArray();
        launchTimes.Clear();
        for (int i = 0; i < times.Length; i++)
            launchTimes.Enqueue(i < 2 ? times[i].AddMinutes(-3) : times[i]);
        for (int i = 0; i < 3; i++)
            tick.Invoke(worker, ["/bin/true"]);
        // Of three more ticks, two launch and the third is refused, and the two backdated times
        // have left the queue, so it holds six again. The log has one line per launch: 6 + 2 = 8.
        Assert.Equal(6, launchTimes.Count);
        Assert.Equal(8, File.ReadAllText(Directory.GetFiles(Path.Combine(Dir, "logs")).Single())
            .Split('\n').Count(l => l.Contains(StringTable.GetText269())));
    }
}
