using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TextResources;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Kiosk.Tests;

/// Each test gets a development folder of its own (so the config, logs and user files go there),
/// and the stand-ins in stubs/ are on PATH.
public abstract class KioskTest : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "zenbetix-test-" + Guid.NewGuid().ToString("N"));

    protected static readonly string Stubs = FindStubs();

    protected KioskTest()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable(StringTable.GetText5(), Dir);
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(Stubs))
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StringTable.GetText5(), null);
        Directory.Delete(Dir, recursive: true);
    }

    static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }
}

/// One UI thread with a message loop for every window the tests open.
static class Ui
{
    static readonly Control marshal = Start();

    static Control Start()
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    public static T Run<T>(Func<T> action) => (T)marshal.Invoke(action);

    public static void Run(Action action) => marshal.Invoke(action);

    public static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !Run(condition); Thread.Sleep(50))
            if (DateTime.UtcNow > end)
                throw new TimeoutException("condition not met in " + seconds + " s");
    }
}

/// A player (windowed unless asked) as Program.Main runs it, with the page's side of the browser
/// stand-in: messages go in through it, and the player's posts are read from standard output.
sealed class Player : IDisposable
{
    static readonly StringWriter output = new();
    static readonly TextWriter synchronizedOutput = TextWriter.Synchronized(output);

    public readonly MainForm Form;
    public readonly WebView2 WebView;

    public Player(string serverUrl = "http://127.0.0.1:9", bool mute = false, bool windowed = true)
    {
        Console.SetIn(new StringReader(""));
        Console.SetOut(synchronizedOutput);
        lock (synchronizedOutput)
            output.GetStringBuilder().Clear();
        var config = new LaunchConfig { ServerUrl = serverUrl };
        Form = Ui.Run(() =>
        {
            var form = new MainForm(config, new LaunchOptions(windowed, mute, false, null));
            form.Show();
            return form;
        });
        WebView = Ui.Run(() => Form.Controls.OfType<WebView2>().Single());
        Ui.WaitFor(() => WebView.CoreWebView2 != null && WebView.Text.Length > 0);
    }

    /// Sends the request and gives the reply's value.
    public JsonElement Request(int id, string kind, string value = "null")
    {
        WebView.CoreWebView2!.ReceiveFromPage($"{{\"type\":\"request\",\"id\":{id},\"kind\":\"{kind}\",\"value\":{value}}}");
        JsonElement reply = default;
        Ui.WaitFor(() => (reply = Posted().FirstOrDefault(p => p.GetProperty("type").GetString() == "response"
            && p.GetProperty("id").GetInt32() == id)).ValueKind != JsonValueKind.Undefined);
        return reply.GetProperty("value");
    }

    /// Everything the player posted to the page so far.
    public List<JsonElement> Posted()
    {
        string text;
        lock (synchronizedOutput)
            text = output.ToString();
        return text.Split('\n').Where(l => l.Trim().Length > 0)
            .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
    }

    public void Dispose() => Ui.Run(() => Form.Dispose());
}
