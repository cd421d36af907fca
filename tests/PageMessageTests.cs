using System.Text.Json;
using TextResources;
using Xunit;
using ZenbeTix.Windows;

namespace Kiosk.Tests;

/// The page's messages, raised through the browser stand-in and handled by MainForm.
public class PageMessageTests : KioskTest
{
    /// <summary>
    /// The marker that a release leaves in the test's own folder, which a restarted player reads.
    /// </summary>
    string ReleasedFile => Path.Combine(Dir, StringTable.GetText196());

    /// A user close hides an unlocked window and leaves a locked one up.
    static bool ClosingHides(Player player) => Ui.Run(() =>
    {
        player.Form.Close();
        bool hidden = !player.Form.Visible;
        // Showing the window again undoes the probe, so a test can probe the same window several
        // times in a row.
        player.Form.Show();
        return hidden;
    });

    [Fact]
    public void SystemInfoAnswersItsIdOnly()
    {
        using var player = new Player();
        var info = player.Request(7, StringTable.GetText208());
        Assert.Equal(StringTable.GetText238(), info.GetProperty(StringTable.GetText237()).GetString());
        Assert.True(info.TryGetProperty(StringTable.GetText246(), out _));

        // Neither message has a numeric id: the first has none and the second has a string, so
        // neither may get a response.
        player.WebView.CoreWebView2!.ReceiveFromPage("{\"type\":\"request\",\"kind\":\"systemInfo\"}");
        player.WebView.CoreWebView2.ReceiveFromPage("{\"type\":\"request\",\"id\":\"x\",\"kind\":\"systemInfo\"}");
        // This request is sent after the two above, so once its reply arrives the check below can
        // see how they were handled.
        player.Request(8, StringTable.GetText212());
        Assert.Equal(new[] { 7, 8 }, player.Posted().Where(p => p.GetProperty("type").GetString() == "response")
            .Select(p => p.GetProperty("id").GetInt32()));
    }

    [Fact]
    public void ReleaseUnlocksAndPersists()
    {
        using (var player = new Player())
        {
            Assert.False(ClosingHides(player));
            // Releasing writes the marker file, and after that a user close only hides the window.
            player.Request(1, StringTable.GetText209());
            Assert.True(File.Exists(ReleasedFile));
            Assert.True(ClosingHides(player));
        }

        // A second player in the same folder starts out released, because it reads the marker.
        using var restarted = new Player();
        Assert.True(ClosingHides(restarted));
    }

    [Fact]
    public void LockFollowsItsValueAndLeavesReleasedMode()
    {
        using var player = new Player();
        player.Request(1, StringTable.GetText209());

        // Locking again deletes the marker, so a restart would also come up locked.
        player.Request(2, StringTable.GetText210(), "{\"locked\":true}");
        Assert.False(File.Exists(ReleasedFile));
        Assert.False(ClosingHides(player));

        player.Request(3, StringTable.GetText210(), "{\"locked\":false,\"enforceVolume\":false}");
        Assert.True(ClosingHides(player));
    }

    [Fact]
    public void VolumeIsClampedAndHeld()
    {
        using var player = new Player();
        player.Request(1, StringTable.GetText211(), "{\"percent\":150}");
        Assert.Equal(100, SystemVolume.Current());
        player.Request(2, StringTable.GetText211(), "{\"percent\":-5}");
        Assert.Equal(0, SystemVolume.Current());
        // A fractional percent is not applied, and the volume stays at the 0 set just before.
        player.Request(3, StringTable.GetText211(), "{\"percent\":12.5}");
        Assert.Equal(0, SystemVolume.Current());
    }

    [Fact]
    public void ShowBringsTheHiddenWindowBackAndPostsForeground()
    {
        using var player = new Player(windowed: false);
        // Full screen (windowed: false), and released so that a close hides the window; the last
        // foreground post after the hide carries false.
        player.Request(1, StringTable.GetText209());
        Assert.True(ClosingHides(player));
        Ui.Run(() => player.Form.Close());
        Assert.False(player.Posted().Last(p => p.GetProperty("type").GetString() == StringTable.GetText225()).GetProperty("value").GetBoolean());

        player.Request(2, StringTable.GetText212());
        Assert.True(Ui.Run(() => player.Form.Visible));
        Assert.True(player.Posted().Last(p => p.GetProperty("type").GetString() == StringTable.GetText225()).GetProperty("value").GetBoolean());
        // Full screen, only a locked window stays on top.
        Assert.False(Ui.Run(() => player.Form.TopMost));
        player.Request(3, StringTable.GetText210(), "{\"locked\":true}");
        Assert.True(Ui.Run(() => player.Form.TopMost));
    }

    [Fact]
    public void RelaunchClosesThisPlayer()
    {
        using var player = new Player();
        // A request without an id gets no reply to wait on, so the test waits up to the default 10
        // s for the form to go away or hide.
        player.WebView.CoreWebView2!.ReceiveFromPage("{\"type\":\"request\",\"kind\":\"relaunch\"}");
        Ui.WaitFor(() => player.Form.IsDisposed || !player.Form.Visible);
    }

    [Fact]
    public void BridgeStoreThenRead()
    {
        using (var player = new Player())
        {
            // Before anything is stored, the read gives JSON null.
            Assert.Equal(JsonValueKind.Null, player.Request(1, StringTable.GetText215()).ValueKind);
            player.Request(2, StringTable.GetText214(), "{\"a\":1}");
            Assert.Equal("{\"a\":1}", player.Request(3, StringTable.GetText215()).GetRawText());
        }

        // After the player is gone, the stored value is still on disk, both for a fresh
        // ScriptBridge and inside bridge.js.
        Assert.Equal("{\"a\":1}", new ScriptBridge().Read()!.Value.GetRawText());
        Assert.Contains("{\"a\":1}", File.ReadAllText(Path.Combine(ScriptBridge.Dir, "bridge.js")));
    }

    [Fact]
    public void RestartMachineRunsShutdown()
    {
        string log = Path.Combine(Path.GetTempPath(), "shutdown.exe.log");
        File.Delete(log);
        using var player = new Player();
        player.Request(1, StringTable.GetText216());
        for (int i = 0; i < 100 && !File.Exists(log); i++)
            Thread.Sleep(50);
        Assert.EndsWith(StringTable.GetText222(), File.ReadAllText(log).Trim());
    }

    [Fact]
    public void NavigationStaysOnTheServersSchemeAndAuthority()
    {
        // The page is served from the bridge folder, so it loads and is not retried.
        string server = "https://" + StringTable.GetText390();
        Directory.CreateDirectory(ScriptBridge.Dir);
        File.WriteAllText(Path.Combine(ScriptBridge.Dir, "player.html"), "");
        using var player = new Player(server);
        // The handler is attached after the first page has loaded, so only the attempts made below
        // are counted.
        int starts = 0;
        Ui.Run(() => player.WebView.CoreWebView2!.NavigationStarting += (_, _) => starts++);
        int id = 0;
        string Shown(string address)
        {
            // The bare address goes in as the page's message, and the show request after it is
            // answered before the window text is read.
            player.WebView.CoreWebView2!.ReceiveFromPage(address);
            player.Request(++id, StringTable.GetText212());
            return Ui.Run(() => player.WebView.Text);
        }

        // In turn, the three addresses differ from the server in host, in scheme and in port.
        foreach (string address in new[] { "http://other.example/", "http://" + StringTable.GetText390() + "/", server + ":444/" })
            Assert.DoesNotContain(address, Shown(address));
        // A blocked link does not reload the page 10 s later.
        Thread.Sleep(11_000);
        // Three starts means one for each blocked address and none from a later retry.
        Assert.Equal(3, Ui.Run(() => starts));
        Assert.Contains(server + "/next.html", Shown(server + "/next.html"));
    }
}
