using System.IO;
using System.Text.Json;

namespace Kiosk;

/// The value the page hands over, kept in Dir so that it outlives relaunches, and the bridge file
/// that the startup script loads from the virtual host mapped to Dir.
internal sealed class ScriptBridge : IDisposable
{
    const string BridgeFileName = "bridge.js";
    const string ValueFileName = "bridge.json";

    public static string Dir => Path.Combine(LaunchConfig.UserDir, "bridge");

    static string ValuePath => Path.Combine(Dir, ValueFileName);

    /// Writes the bridge file, carrying the stored value (or null) for the page as it loads.
    public void Write()
    {
        Directory.CreateDirectory(Dir);
        string json = File.Exists(ValuePath) ? File.ReadAllText(ValuePath) : "null";
        File.WriteAllText(Path.Combine(Dir, BridgeFileName), $"window.zenbetixBridge = {json};\n");
    }

    /// Stores the page's value and rewrites the bridge file with it.
    public void Apply(JsonElement value)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(ValuePath, value.GetRawText());
        Write();
    }

    /// The stored value, or null before anything was stored.
    public JsonElement? Read()
    {
        if (!File.Exists(ValuePath))
            return null;

        using var document = JsonDocument.Parse(File.ReadAllText(ValuePath));
        return document.RootElement.Clone();
    }

    /// The bridge keeps its state in files only, so there is nothing to release.
    public void Dispose()
    {
    }
}
