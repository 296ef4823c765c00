/*
 * Runs the companion login in the browser: it watches the network, opens the login address and
 * waits for the browser to be sent to rust-plus://rust-auth-session, the address the site redirects
 * to once Steam has signed the user in. That address goes to SteamLoginService.ParseCallback. A
 * browser closed before then ends the login with InvalidOperationException.
 */
using System.Text.Json;

namespace RustPlusApi.Fcm.Registration.Steps.Cdp;

internal static class RustPlusAppLogin
{
    private const string CallbackPrefix = "rust-plus://rust-auth-session";

    internal static async Task<SteamLoginResult> RunAsync(CdpSession cdp, string loginUrl, CancellationToken cancellationToken)
    {
        var callback = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Watch(string method, JsonElement parameters)
        {
            // The redirect to the app's scheme shows up as the next request the page would send.
            if (method == "Network.requestWillBeSent"
                && parameters.GetProperty("request").GetProperty("url").GetString() is { } address
                && address.StartsWith(CallbackPrefix, StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                callback.TrySetResult(uri);
            }
        }

        cdp.EventReceived += Watch;
        try
        {
            await cdp.SendAsync("Network.enable", null, cancellationToken).ConfigureAwait(false);
            await cdp.SendAsync("Page.navigate", new { url = loginUrl }, cancellationToken).ConfigureAwait(false);
            await Task.WhenAny(callback.Task, cdp.Closed).WaitAsync(cancellationToken).ConfigureAwait(false);
            if (!callback.Task.IsCompleted)
            {
                throw new InvalidOperationException("The browser closed before the Steam login finished.");
            }
            return SteamLoginService.ParseCallback(await callback.Task.ConfigureAwait(false));
        }
        finally
        {
            cdp.EventReceived -= Watch;
        }
    }
}
