using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TextResources;

namespace Kiosk;

/// The kiosk's settings: a machine-wide my.config, overlaid by the logged-on user's.
internal sealed class LaunchConfig
{
    const string ConfigFileName = "my.config";

    static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

    string serverUrl = StringTable.GetText12();
    int screen;
    int systemVolumePercent = 100;
    bool allowDevTools;
    string? kioskUser;

    [JsonPropertyName("serverUrl")]
    public string ServerUrl
    {
        get => serverUrl;
        set => serverUrl = value;
    }

    /// Which display the kiosk window goes to.
    [JsonPropertyName("screen")]
    public int Screen
    {
        get => screen;
        set => screen = value;
    }

    /// The kiosk's master volume in percent.
    [JsonPropertyName("systemVolumePercent")]
    public int SystemVolumePercent
    {
        get => systemVolumePercent;
        set => systemVolumePercent = value;
    }

    [JsonPropertyName("allowDevTools")]
    public bool AllowDevTools
    {
        get => allowDevTools;
        set => allowDevTools = value;
    }

    /// The Windows account the kiosk uses.
    [JsonPropertyName("kioskUser")]
    public string? KioskUser
    {
        get => kioskUser;
        set => kioskUser = value;
    }

    /// The development override folder from the environment, or null when none is set.
    static string? DevDir
    {
        get
        {
            // Read afresh on every access, so IsDev, MachineDir and UserDir follow the current
            // environment; a relative value resolves against the working directory.
            string? dir = Environment.GetEnvironmentVariable(StringTable.GetText5());
            if (string.IsNullOrEmpty(dir))
                return null;

            return Path.GetFullPath(dir);
        }
    }

    public static bool IsDev => DevDir != null;

    /// The development folder if there is one, else %ProgramData%\ZenbeTix.
    public static string MachineDir =>
        DevDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenbeTix");

    /// The development folder if there is one, else the logged-on user's %LocalAppData%\ZenbeTix.
    public static string UserDir =>
        DevDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeTix");

    /// Reads the machine's my.config (or defaults), then takes the server URL from this user's
    /// settings file when it sets one. The result's server URL is trimmed of blanks and trailing slashes.
    public static LaunchConfig Load()
    {
        // A missing or unreadable machine file falls back to defaults. Only ServerUrl is taken
        // from the user file; its other settings are ignored.
        LaunchConfig machineOrDefaults = ReadFrom(Path.Combine(MachineDir, ConfigFileName)) ?? new LaunchConfig();
        LaunchConfig? userConfig = ReadFrom(Path.Combine(UserDir, ConfigFileName));

        // A blank or whitespace user URL never overrides the machine one.
        if (userConfig != null && !string.IsNullOrWhiteSpace(userConfig.ServerUrl))
            machineOrDefaults.ServerUrl = userConfig.ServerUrl;

        // Normalised after the overlay so either source is cleaned; for example "  x// " becomes
        // "x".
        machineOrDefaults.ServerUrl = machineOrDefaults.ServerUrl.Trim().TrimEnd('/');
        return machineOrDefaults;
    }

    /// This machine's my.config when there is one, null otherwise.
    public static LaunchConfig? LoadMachine()
    {
        return ReadFrom(Path.Combine(MachineDir, ConfigFileName));
    }

    /// <summary>
    /// Unlike SaveAll, any write failure propagates to the caller.
    /// </summary>
    public void Save(string forDir)
    {
        Directory.CreateDirectory(forDir);
        File.WriteAllText(Path.Combine(forDir, ConfigFileName),
            JsonSerializer.Serialize(this, WriteOptions));
    }

    /// Missing files give null; unreadable or corrupt ones are logged and give null too.
    static LaunchConfig? ReadFrom(string path)
    {
        try
        {
            // Absent JSON properties keep the field initialisers, such as volume 100.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LaunchConfig>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex)
        {
            FileLogger.Error(StringTable.GetText8() + path, ex);
            return null;
        }
    }

    /// Writes to the machine folder, falling back to the user folder when access is denied.
    public void SaveAll()
    {
        // Machine folder first; only access denial moves on to the user folder, and other
        // exceptions propagate. With a development folder both entries are the same path.
        foreach (string dir in new string[] { MachineDir, UserDir })
        {
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, ConfigFileName),
                    JsonSerializer.Serialize(this, WriteOptions));
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            // Reached only after a successful write, so at most one copy is written.
            break;
        }
    }

    public static string NormalizeServerUrl(string url)
    {
        string trimmed = url.Trim().TrimEnd('/');
        // Empty input stays empty and gets no prefix; input that already contains the marker text
        // is only trimmed.
        if (trimmed.Length > 0 && !trimmed.Contains(StringTable.GetText9()))
            return StringTable.GetText10() + trimmed;
        return trimmed;
    }

    /// HTTPS anywhere; plain HTTP only for loopback or the one allowed host.
    public static bool IsValidServerUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp
            && (uri.IsLoopback || uri.Host == StringTable.GetText11()));
}
