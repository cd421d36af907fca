/*
 * Starts browser initialization asynchronously once the form raises its Load event.
 */
namespace Kiosk;

internal sealed partial class MainForm
{
    private async void WindowLoad(object? sender, EventArgs e)
    {
        await InitializeWebViewAsync();
    }
}
