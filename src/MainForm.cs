/*
 * Hosts a WebView2 browser, either full screen on a configured monitor or windowed, that loads
 * config.ServerUrl and keeps navigation on that server. It also provides a tray icon menu and a
 * lock state that controls topmost placement, whether the exit and startup menu items are enabled,
 * and system volume. The page sends JSON messages that OnWebMessage dispatches by kind to change
 * the released, lock and volume state, and requests with a nonzero id are answered through
 * PostToPage. A 3-second timer reapplies volume, reports foreground changes to the page, and
 * brings back a locked full-screen window. The form closes only on paths that set exiting first,
 * or when Windows closes it for a reason other than a user close.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ZenbeTix.Windows;
using TextResources;

namespace Kiosk;

internal sealed partial class MainForm : Form
{
    private readonly LaunchConfig config;
    private readonly LaunchOptions options;
    private readonly WebView2 webView;
    /// <summary>
    /// Each tick runs ControlTick, which means lost volume or focus is restored within about 3
    /// seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer controlTimer = new() { Interval = 3_000 };
    private readonly NotifyIcon notifyIcon;
    private readonly ToolStripMenuItem exitMenuItem;
    private readonly ToolStripMenuItem startupMenuItem;
    private readonly ScriptBridge scriptBridge = new();
    /// <summary>
    /// Mirrors whether the released marker file exists. While it is true, EnforceVolume does
    /// nothing. It changes after construction only through SetReleased.
    /// </summary>
    private bool releasedMode;
    /// <summary>
    /// While true, a full-screen window stays topmost, the exit and startup items are disabled,
    /// user closes and Alt+F4 are refused, and the timer pulls the window back.
    /// </summary>
    private bool locked;
    /// <summary>
    /// Decides whether config.SystemVolumePercent is applied when the page has set no volume of its
    /// own.
    /// </summary>
    private bool allowVolumeEnforcementThisSession;
    /// <summary>
    /// Volume requested by the page, already clamped to 0–100. It takes precedence over the
    /// configured volume until a release message clears it.
    /// </summary>
    private int? pageVolume;
    /// <summary>
    /// Set before every intentional Close; otherwise OnFormClosing treats a user close as a request
    /// to hide.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Last foreground state posted to the page, so that only changes are sent.
    /// </summary>
    private bool foreground;

    private static string ReleasedFile => Path.Combine(LaunchConfig.UserDir, StringTable.GetText196());

    public MainForm(LaunchConfig config, LaunchOptions options)
    {
        webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.Black,
        };

        // A marker file written by an earlier release makes this session start unlocked and
        // without configured volume enforcement.
        releasedMode = File.Exists(ReleasedFile);
        this.config = config;
        this.options = options;
        // Example: with no marker file, both locked and allowVolumeEnforcementThisSession start
        // true.
        locked = allowVolumeEnforcementThisSession = !releasedMode;
        Text = StringTable.GetText197();
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.Black;
        KeyPreview = true;

        if (options.Windowed)
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 630);
        }
        else
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            var screens = Screen.AllScreens;
            // Example: Screen 1 with two monitors picks the second one, while -1 or 5 falls back
            // to the primary screen.
            Bounds = (config.Screen >= 0 && config.Screen < screens.Length ? screens[config.Screen] : Screen.PrimaryScreen!).Bounds;
            TopMost = locked;
            ShowInTaskbar = false;
        }

        Controls.Add(webView);

        // Starts disabled. ApplyLockState enables it only while the window is not locked.
        exitMenuItem = new ToolStripMenuItem(StringTable.GetText198(), null, ExitMenuItemClick)
        {
            Enabled = false
        };
        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(StringTable.GetText199(), null, ShowMenuItemClick);
        contextMenu.Items.Add(StringTable.GetText200(), null, SettingsMenuItemClick);
        // Toggling the item writes straight to StartupRegistry.Enabled. It stays disabled until
        // ApplyLockState finds the form unlocked.
        startupMenuItem = new ToolStripMenuItem(StringTable.GetText201())
        {
            CheckOnClick = true,
            Checked = StartupRegistry.Enabled,
            Enabled = false
        };
        startupMenuItem.CheckedChanged += (_, _) => StartupRegistry.Enabled = startupMenuItem.Checked;

        // Offered only when no service is installed, the form is full screen and
        // LaunchConfig.IsDev is false.
        if (!StartupRegistry.ServiceInstalled && !options.Windowed && !LaunchConfig.IsDev)
        {
            contextMenu.Items.Add(startupMenuItem);
        }
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(exitMenuItem);

        notifyIcon = new NotifyIcon
        {
            Icon = Icon,
            Text = StringTable.GetText202(),
            Visible = true,
            ContextMenuStrip = contextMenu
        };
        notifyIcon.DoubleClick += (_, _) => ShowApp();

        // The browser exists only after Load, so CoreWebView2 stays null until initialization
        // finishes. The timer already runs before then, which is why its code paths tolerate a
        // missing browser.
        Load += WindowLoad;
        Activated += (_, _) => UpdateForeground();
        Deactivate += (_, _) => UpdateForeground();
        Resize += (_, _) => UpdateForeground();
        controlTimer.Tick += (_, _) => ControlTick();
        controlTimer.Start();
    }

    private async Task InitializeWebViewAsync()
    {
        // Continuous keeps the display and the system awake until OnFormClosing resets the state
        // with Continuous alone.
        NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionState.SystemRequired | NativeMethods.ExecutionState.DisplayRequired | NativeMethods.ExecutionState.Continuous);

        var arguments = StringTable.GetText385();
        if (options.Mute)
        {
            arguments += StringTable.GetText386();
        }

        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(LaunchConfig.UserDir, StringTable.GetText387()),
                options: new CoreWebView2EnvironmentOptions(arguments));
            await webView.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                StringTable.GetText388(),
                StringTable.GetText6(),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Setting exiting lets this Close get past the hide-on-close path in OnFormClosing.
            exiting = true;
            Close();
            return;
        }
        var core = webView.CoreWebView2;
        var settings = core.Settings;
        // DevTools, the default context menu and the browser shortcut keys all follow the single
        // AllowDevTools flag.
        settings.AreDevToolsEnabled = config.AllowDevTools;
        settings.AreDefaultContextMenusEnabled = config.AllowDevTools;
        settings.AreBrowserAcceleratorKeysEnabled = config.AllowDevTools;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.UserAgent += StringTable.GetText389();

        // Popup windows are swallowed and every permission request is denied, so all content stays
        // in this one view.
        core.NewWindowRequested += static (_, arguments) => arguments.Handled = true;
        core.NavigationStarting += OnNavigationStarting;
        core.PermissionRequested += static (_, arguments) => arguments.State = CoreWebView2PermissionState.Deny;
        core.ProcessFailed += OnProcessFailed;
        core.NavigationCompleted += OnNavigationCompleted;
        core.WebMessageReceived += OnWebMessage;

        // The mapping and the document-created script are registered, and Write is called, before
        // Navigate, so all of them are in place for the first page.
        core.SetVirtualHostNameToFolderMapping(StringTable.GetText390(), ScriptBridge.Dir, CoreWebView2HostResourceAccessKind.Allow);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.GetText391());
        scriptBridge.Write();
        FileLogger.Info(StringTable.GetText392() + config.ServerUrl + StringTable.GetText393());
        core.Navigate(config.ServerUrl + StringTable.GetText393());
        // Runs last so that topmost placement, menu items and volume match the lock state once the
        // page starts loading.
        ApplyLockState();
    }

    /// <summary>
    /// Both strings must parse as absolute URIs. Authority, meaning host and any non-default port,
    /// is compared without regard to case, and the scheme must match exactly. A URL that differs
    /// only in path is allowed; another port, or http in place of https, is refused. A null or
    /// relative value returns false.
    /// </summary>
    private bool IsAllowedUri(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
               && Uri.TryCreate(config.ServerUrl, UriKind.Absolute, out var allowed)
               && string.Equals(uri.Authority, allowed.Authority, StringComparison.OrdinalIgnoreCase)
               && uri.Scheme == allowed.Scheme;
    }

    /// <summary>
    /// Only JSON objects whose type property has the expected value are handled. A kind string
    /// selects the action, and an optional value carries its arguments. A malformed message throws,
    /// is logged and gets no reply.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs arguments)
    {
        try
        {
            using var document = JsonDocument.Parse(arguments.WebMessageAsJson);
            var root = document.RootElement;
            if (!root.TryGetProperty(StringTable.GetText203(), out var messageType) || messageType.GetString() != StringTable.GetText204())
            {
                return;
            }

            // A missing id becomes 0, which suppresses the reply below.
            var requestId = root.TryGetProperty(StringTable.GetText205(), out var id) ? id.GetInt32() : 0;
            var kind = root.GetProperty(StringTable.GetText206()).GetString();
            // A missing value becomes a default JsonElement with ValueKind Undefined, so the
            // object checks below treat it as absent.
            var value = root.TryGetProperty(StringTable.GetText207(), out var rawValue) ? rawValue : default;
            object? response = null;

            if (kind == StringTable.GetText208())
            {
                response = BrowserInfo.CollectSystemInfo(config, webView.CoreWebView2?.Environment.BrowserVersionString);
            }
            else if (kind == StringTable.GetText209())
            {
                // Release persists released mode, drops the page volume, unlocks and stops
                // configured enforcement. Because releasedMode is now true, the EnforceVolume
                // inside ApplyLockState changes nothing.
                SetReleased(true);
                pageVolume = null;
                locked = false;
                allowVolumeEnforcementThisSession = false;
                ApplyLockState();
            }
            else if (kind == StringTable.GetText210())
            {
                SetReleased(false);
                // Leaves released mode. Locked is true only when the value object carries a true
                // lock flag, and enforcement stays on unless the value has its flag set false.
                // Example: with no value, the form is unlocked with enforcement on.
                locked = value.ValueKind == JsonValueKind.Object
                         && value.TryGetProperty(StringTable.GetText217(), out var lockRequested)
                         && lockRequested.GetBoolean();
                allowVolumeEnforcementThisSession = value.ValueKind != JsonValueKind.Object
                                                    || !value.TryGetProperty(StringTable.GetText218(), out var enforce)
                                                    || enforce.GetBoolean();
                ApplyLockState();
            }
            else if (kind == StringTable.GetText211())
            {
                // Only an integer property is accepted. 150 is clamped to 100 and -5 to 0, and
                // released mode ends so the volume takes effect.
                if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(StringTable.GetText219(), out var percent) && percent.TryGetInt32(out var requested))
                {
                    SetReleased(false);
                    pageVolume = Math.Clamp(requested, 0, 100);
                    EnforceVolume();
                }
            }
            else if (kind == StringTable.GetText212())
            {
                ShowApp();
            }
            else if (kind == StringTable.GetText213())
            {
                Relaunch();
            }
            else if (kind == StringTable.GetText214())
            {
                scriptBridge.Apply(value);
            }
            else if (kind == StringTable.GetText215())
            {
                response = scriptBridge.Read();
            }
            else if (kind == StringTable.GetText216())
            {
                FileLogger.Info(StringTable.GetText220());
                // The external process starts without a window and is not waited on.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StringTable.GetText221(), StringTable.GetText222())
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }

            if (requestId != 0)
            {
                // The reply echoes the request id so the page can pair it with its request. The
                // value is null for every kind except the two that set response.
                PostToPage(new { type = StringTable.GetText223(), id = requestId, value = response });
            }
        }
        catch (Exception exception)
        {
            FileLogger.Error(StringTable.GetText224(), exception);
        }
    }

    private void PostToPage(object message)
    {
        try
        {
            // Does nothing before the browser exists. An InvalidOperationException from posting is
            // ignored, so callers such as the timer keep running.
            webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private bool IsForeground()
    {
        // Counts as foreground only when the form is shown, not minimized, and is the window
        // Windows reports as foreground.
        return Visible
               && WindowState != FormWindowState.Minimized
               && NativeMethods.GetForegroundWindow() == Handle;
    }

    private void UpdateForeground()
    {
        var isForeground = IsForeground();
        if (isForeground == foreground)
        {
            return;
        }

        // Example: when a foreground window is minimized, one message with false is posted, and
        // later ticks post nothing until the state changes again.
        foreground = isForeground;
        PostToPage(new { type = StringTable.GetText225(), value = isForeground });
    }

    private void ApplyLockState()
    {
        if (!options.Windowed)
        {
            // A windowed form is never made topmost.
            TopMost = locked;
        }

        exitMenuItem.Enabled = !locked;
        startupMenuItem.Enabled = !locked;
        if (locked)
        {
            // Locking also brings the window forward. Volume is then reapplied under the new
            // state.
            ShowApp();
        }
        EnforceVolume();
    }

    private void EnforceVolume()
    {
        // Precedence: muted or released means no change; otherwise the page volume applies if set,
        // else the configured percent if this session allows it.
        if (options.Mute || releasedMode)
        {
            return;
        }

        if (pageVolume.HasValue)
        {
            SystemVolume.Enforce(pageVolume.Value);
            return;
        }

        if (allowVolumeEnforcementThisSession)
        {
            SystemVolume.Enforce(config.SystemVolumePercent);
        }
    }

    private void SetReleased(bool value)
    {
        // Returning early on no change keeps the marker file from being rewritten.
        if (releasedMode == value)
        {
            return;
        }

        // The in-memory flag changes even if the file write or delete below fails. The failure is
        // only logged, so the next start may read a different mode.
        releasedMode = value;
        try
        {
            if (value)
            {
                Directory.CreateDirectory(LaunchConfig.UserDir);
                // Only the file's existence is checked at startup; the timestamp it contains is
                // not read back.
                File.WriteAllText(ReleasedFile, DateTime.Now.ToString(StringTable.GetText226()));
            }
            else
            {
                File.Delete(ReleasedFile);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            FileLogger.Error(StringTable.GetText172() + ReleasedFile, exception);
        }

        FileLogger.Info(value ? StringTable.GetText228() : StringTable.GetText227());
    }

    private void ControlTick()
    {
        EnforceVolume();
        UpdateForeground();
        // A locked full-screen window that lost the foreground is pulled back on the next tick.
        if (locked && !options.Windowed && !IsForeground())
        {
            ShowApp();
        }
    }

    private void ShowApp()
    {
        if (!Visible)
        {
            Show();
        }

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        // Only a locked full-screen window is put on top, as in ApplyLockState.
        if (!options.Windowed && locked)
        {
            // Switching TopMost off and on applies the topmost placement again before the window
            // is forced to the foreground.
            TopMost = false;
            TopMost = true;
        }
        NativeMethods.ForceForeground(Handle);
        Activate();
        UpdateForeground();
    }

    protected override void OnFormClosing(FormClosingEventArgs arguments)
    {
        // A user close is always cancelled unless exiting is set. An unlocked form hides to the
        // tray with a notice, while a locked one stays as it is. Closes for other reasons go on to
        // cleanup.
        if (!exiting && arguments.CloseReason == CloseReason.UserClosing)
        {
            arguments.Cancel = true;
            if (!locked)
            {
                Hide();
                notifyIcon.ShowBalloonTip(3_000, StringTable.GetText6(), StringTable.GetText229(), ToolTipIcon.Info);
                UpdateForeground();
            }
            return;
        }

        controlTimer.Stop();
        notifyIcon.Visible = false;
        // Clears the display and system requirements set in InitializeWebViewAsync.
        NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionState.Continuous);
        base.OnFormClosing(arguments);
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // While locked, Alt+F4 is consumed here, before the form sees it as a close request.
        if (keyData == (Keys.Alt | Keys.F4) && locked)
        {
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    private void ExitMenuItemClick(object? sender, EventArgs e)
    {
        ExitApplication();
    }

    private void ExitApplication()
    {
        exiting = true;
        Close();
    }

    private void ShowMenuItemClick(object? sender, EventArgs e)
    {
        ShowApp();
    }

    private void SettingsMenuItemClick(object? sender, EventArgs e)
    {
        // The dialog is built from LaunchConfig.Load() rather than from the running config. OK
        // with installing closes this instance; any other OK relaunches it so the new settings
        // take effect.
        using (var dialog = new InstallDialog(LaunchConfig.Load()) { TopMost = true })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            if (dialog.Installing)
            {
                exiting = true;
                Close();
                return;
            }

            Relaunch();
        }
    }

    private void Relaunch()
    {
        FileLogger.Info(StringTable.GetText230());
        // The new instance receives this process's id plus the windowed and mute flags, so it
        // starts in the same mode.
        var arguments = StringTable.GetText231() + Environment.ProcessId
                        + (options.Windowed ? StringTable.GetText232() : StringTable.GetText12())
                        + (options.Mute ? StringTable.GetText233() : StringTable.GetText12());

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, arguments)
        {
            UseShellExecute = false
        });
        exiting = true;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer, tray icon, script bridge and browser are all owned by this form and are
        // disposed with it.
        if (disposing)
        {
            controlTimer.Dispose();
            notifyIcon.Dispose();
            scriptBridge.Dispose();
            webView.Dispose();
        }
        base.Dispose(disposing);
    }
}
