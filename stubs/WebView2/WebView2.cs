// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.Core and .WinForms), used when
// not on Windows. It renders nothing: the control shows the address it loaded and whether the load
// succeeded. Pages are fetched over HTTP, or read from a folder mapped to a virtual host. The page's
// side is standard input and output: a JSON line on standard input arrives as WebMessageReceived,
// any other non-empty line is the page navigating to that address, and PostWebMessageAsJson writes
// its JSON as one line to standard output. Only the members the player calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        internal string AdditionalBrowserArguments { get; }
    }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment(string arguments) => Arguments = arguments;

        /// The browser arguments, shown by the control (the mute argument among them).
        internal string Arguments { get; }

        /// This stand-in's own version.
        public string BrowserVersionString => "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            Directory.CreateDirectory(userDataFolder!);
            return Task.FromResult(new CoreWebView2Environment(options?.AdditionalBrowserArguments ?? ""));
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "WebView2-stand-in";
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

        public string Uri { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }

        public CoreWebView2ProcessFailedReason Reason { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        readonly Microsoft.Web.WebView2.WinForms.WebView2 control;
        readonly Dictionary<string, string> virtualHosts = new(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(CoreWebView2Environment environment, Microsoft.Web.WebView2.WinForms.WebView2 control)
        {
            Environment = environment;
            this.control = control;
        }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new();

        /// The address of the last navigation that was not cancelled.
        string? source;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            if (accessKind == CoreWebView2HostResourceAccessKind.Deny)
                virtualHosts.Remove(hostName);
            else
                virtualHosts[hostName] = folderPath;
        }

        /// The stand-in runs no scripts; it gives the script's id as the browser does.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            Task.FromResult(Guid.NewGuid().ToString());

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            // As in the browser, a cancelled navigation completes unsuccessfully.
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }

            source = uri;
            control.ShowLoad(uri, null);
            Task.Run(() => Load(uri)).ContinueWith(load => control.RaiseOnUiThread(() =>
            {
                control.ShowLoad(uri, load.Result);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(load.Result, CoreWebView2WebErrorStatus.Unknown));
            }));
        }

        public void Reload()
        {
            if (source != null)
                Navigate(source);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        /// The page's side: a JSON line is a message from the page, any other non-empty line the
        /// page navigating to that address. Raised on the UI thread.
        public void ReceiveFromPage(string line)
        {
            line = line.Trim();
            if (line.Length == 0)
                return;

            control.RaiseOnUiThread(() =>
            {
                if (line.StartsWith("{") || line.StartsWith("["))
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line));
                else
                    Navigate(line);
            });
        }

        /// True when the address loads: a file under a mapped virtual host's folder, or an HTTP
        /// response with a success status.
        bool Load(string uri)
        {
            try
            {
                var address = new Uri(uri);
                if (virtualHosts.TryGetValue(address.Host, out var folder))
                    return File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));

                var request = (HttpWebRequest)WebRequest.Create(address);
                request.UserAgent = Settings.UserAgent;
                request.Timeout = 10_000;
                using var response = (HttpWebResponse)request.GetResponse();
                return (int)response.StatusCode < 300;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        /// Creates the browser and starts reading the page's side from standard input.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null)
                return Task.FromResult(0);

            var core = new CoreWebView2(environment, this);
            CoreWebView2 = core;
            var reader = new Thread(() =>
            {
                string? line;
                while ((line = Console.In.ReadLine()) != null && !IsDisposed)
                    core.ReceiveFromPage(line);
            }) { IsBackground = true };
            reader.Start();
            return Task.FromResult(0);
        }

        internal void ShowLoad(string uri, bool? success)
        {
            Text = success switch
            {
                null => "Loading ",
                true => "Loaded ",
                false => "Failed to load ",
            } + uri + Environment.NewLine + CoreWebView2!.Environment.Arguments;
            Invalidate();
        }

        /// Runs the action on the UI thread; a control that is already gone drops it.
        internal void RaiseOnUiThread(Action action)
        {
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
