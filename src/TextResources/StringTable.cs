namespace TextResources;

/// <summary>
/// The program's text table: one method for each text id the code asks for.
/// </summary>
internal static class StringTable
{
    // Configuration and addresses.
    public static string GetText5() => "ZENBETIX_DEV_DIR";
    public static string GetText6() => "ZenbeTix";
    public static string GetText8() => "Could not read the config file ";
    public static string GetText9() => "://";
    public static string GetText10() => "https://";
    public static string GetText11() => "zenbetix.local";
    public static string GetText12() => "";
    public static string GetText20() => "\"";

    // Command-line flags.
    public static string GetText95() => "--uninstall";
    public static string GetText248() => "--service";
    public static string GetText249() => "--install";
    public static string GetText253() => "--install";
    public static string GetText260() => "--windowed";
    public static string GetText261() => "--mute";
    public static string GetText262() => "--setup";
    public static string GetText396() => "--wait-pid";
    public static string GetText231() => "--wait-pid ";
    public static string GetText232() => " --windowed";
    public static string GetText233() => " --mute";
    // ServiceSetup.Run reads the quoted address after --server and the option as --kiosk-user.
    public static string GetText292() => "--install --server ";
    public static string GetText293() => " --kiosk-user";

    // Log texts.
    public static string GetText136() => ": ";
    public static string GetText172() => "Could not update the released file ";
    public static string GetText191() => ")";
    public static string GetText220() => "Restarting the machine at the page's request";
    public static string GetText224() => "Could not handle a page message";
    public static string GetText227() => "Released mode off";
    public static string GetText228() => "Released mode on";
    public static string GetText230() => "Relaunching the player";
    public static string GetText234() => "Browser process failed (";
    public static string GetText255() => "player";
    public static string GetText256() => "Player started ";
    public static string GetText257() => "(";
    public static string GetText258() => "session ";
    public static string GetText259() => ", user ";
    public static string GetText268() => "service";
    public static string GetText269() => "Launched the player in session ";
    public static string GetText270() => "Could not launch the player: ";
    public static string GetText277() => "Wrote the kiosk entries of user ";
    public static string GetText278() => " into the registry";
    public static string GetText392() => "Navigating to ";
    public static string GetText394() => "Unhandled exception on the UI thread";
    public static string GetText395() => "Unhandled exception";
    public static string GetText397() => "Service started; player: ";
    public static string GetText398() => "Service tick failed";
    public static string GetText399() => "Service stopped";

    // Files, names and formats.
    public static string GetText196() => "released";
    public static string GetText226() => "yyyy-MM-dd HH:mm:ss";
    public static string GetText254() => "ZenbeTix.Player";
    public static string GetText282() => "Segoe UI";
    public static string GetText283() => "Kiosk.banner.png";
    public static string GetText284() => "Kiosk.wordmark.png";
    public static string GetText295() => "#2D7FF9";
    public static string GetText296() => "#1B1D23";
    public static string GetText297() => "#F2F3F5";
    public static string GetText298() => "#9AA0AA";

    // The kiosk user's registry entries, written by the service.
    public static string GetText271() => @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    public static string GetText272() => "ZenbeTix";
    public static string GetText273() => @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    public static string GetText274() => "DisableTaskMgr";
    public static string GetText275() => @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    public static string GetText276() => "NoWinKeys";

    // Window, tray and dialogs.
    public static string GetText197() => "ZenbeTix Player";
    public static string GetText198() => "Exit";
    public static string GetText199() => "Show";
    public static string GetText200() => "Settings";
    public static string GetText201() => "Start with Windows";
    public static string GetText202() => "ZenbeTix";
    public static string GetText229() => "ZenbeTix keeps running in the tray.";
    public static string GetText250() => "The installed service has version ";
    public static string GetText251() => "; this program has version ";
    public static string GetText252() => ". Update the installed copy now?";
    public static string GetText279() => "Install as a service that starts the player with Windows";
    public static string GetText280() => "Make this Windows account the kiosk user";
    public static string GetText281() => "ZenbeTix setup";
    public static string GetText285() => "Kiosk player";
    public static string GetText286() => "Server address";
    public static string GetText287() => "https://example.com";
    public static string GetText288() => "The player opens this address full screen. Plain http:// is allowed only for this machine.";
    public static string GetText289() => "Save";
    public static string GetText290() => "Save and install";
    public static string GetText291() => "Enter a valid address: https://, or http:// for this machine.";
    public static string GetText294() => "The installation was not started. The player runs with the saved address.";

    // Page messages.
    public static string GetText203() => "type";
    public static string GetText204() => "request";
    public static string GetText205() => "id";
    public static string GetText206() => "kind";
    public static string GetText207() => "value";
    public static string GetText208() => "systemInfo";
    public static string GetText209() => "release";
    public static string GetText210() => "lock";
    public static string GetText211() => "volume";
    public static string GetText212() => "show";
    public static string GetText213() => "relaunch";
    public static string GetText214() => "bridgeStore";
    public static string GetText215() => "bridgeRead";
    public static string GetText216() => "restartMachine";
    public static string GetText217() => "locked";
    public static string GetText218() => "enforceVolume";
    public static string GetText219() => "percent";
    public static string GetText221() => "shutdown.exe";
    public static string GetText222() => "/r /t 0";
    public static string GetText223() => "response";
    public static string GetText225() => "foreground";

    // The system-info report.
    public static string GetText235() => "machineName";
    public static string GetText236() => "os";
    public static string GetText237() => "appVersion";
    public static string GetText238() => "0.1.1";
    public static string GetText239() => "browserVersion";
    public static string GetText240() => "userName";
    public static string GetText241() => "uptimeSeconds";
    public static string GetText242() => "volumePercent";
    public static string GetText243() => "serverUrl";
    public static string GetText244() => "diskFreeGb";
    public static string GetText245() => "diskTotalGb";
    public static string GetText246() => "memoryTotalMb";
    public static string GetText247() => "memoryFreeMb";

    // The browser.
    public static string GetText385() => "--autoplay-policy=no-user-gesture-required";
    public static string GetText386() => " --mute-audio";
    public static string GetText387() => "Browser";
    public static string GetText388() => "The WebView2 runtime is missing. Install it and start ZenbeTix again.";
    public static string GetText389() => " ZenbeTix/0.1.1";
    public static string GetText390() => "bridge.zenbetix.local";
    public static string GetText391() => "document.write('<script src=\"https://bridge.zenbetix.local/bridge.js\"></script>');";
    public static string GetText393() => "/player.html";
}
