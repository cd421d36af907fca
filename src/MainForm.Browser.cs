using Microsoft.Web.WebView2.Core;
using TextResources;

namespace Kiosk;

internal sealed partial class MainForm
{
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs arguments)
    {
        if (!IsAllowedUri(arguments.Uri))
        {
            arguments.Cancel = true;
        }
    }

    /// <summary>
    /// The listed failures restart the whole app. Other failure kinds are only logged.
    /// </summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs arguments)
    {
        FileLogger.Error($"{StringTable.GetText234()}{arguments.ProcessFailedKind}{StringTable.GetText136()}{arguments.Reason}{StringTable.GetText191()}", null);
        switch (arguments.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                Relaunch();
                break;
        }
    }

    /// <summary>
    /// Each failed load schedules a reload after 10 seconds. A reload that also fails schedules
    /// another, so retries continue until a load succeeds. A navigation cancelled because its
    /// address is not allowed leaves the current page as it is.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs arguments)
    {
        if (!arguments.IsSuccess && arguments.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            BeginInvoke(new Action(async () =>
            {
                await Task.Delay(10_000);
                // The control may have been disposed during the delay.
                webView.CoreWebView2?.Reload();
            }));
        }
    }
}
