/*
 * Gets a SteamID and auth token for the companion app, either by driving a local browser through a
 * debugging session or by parsing an address the user pastes. LoginAsync builds the login address
 * and looks for a browser. It falls back to the paste path when no browser is found, when a
 * temporary profile cannot be made, or when the launch fails. With a browser, it creates a
 * throwaway profile, launches the browser and runs the login over CDP. Afterwards it closes the
 * browser, disposes the session and transport, and deletes the profile. The paste path goes
 * through ParsePastedAddress and ParseCallback, which read token and steamId from the callback
 * query.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using RustPlusApi.Fcm.Registration.Steps.Browser;
using RustPlusApi.Fcm.Registration.Steps.Cdp;

namespace RustPlusApi.Fcm.Registration.Steps;

public sealed class SteamLoginService
{
    /// <summary>How to finish a login by hand, for the console user to read.</summary>
    public const string PasteInstructions =
        "Open the login address in any browser and sign in to Steam. Then open the browser's " +
        "developer tools (F12), go to the Network panel, and find the last request whose name " +
        "starts with app?returnUrl=rust-plus. Copy the value of its Location response header: it " +
        "starts with rust-plus://rust-auth-session. On Windows, first switch the developer tools to " +
        "a non-Windows user agent, otherwise Facepunch answers \"Login Failed\".";

    private const string BrowserRejectedMessage =
        "The browser rejected a debugging command during the Steam login.";

    private const string NotTheLoginAddressMessage =
        "That is not the Rust+ login address. Paste the address that starts with rust-plus://rust-auth-session.";

    /// <summary>
    /// Every profile delete in this class uses these two values as its attempt count and its pause
    /// between attempts.
    /// </summary>
    private const int ProfileDeleteAttempts = 20;

    private static readonly TimeSpan ProfileDeleteDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Caps how long CloseBrowserAsync waits for Browser.close before it gives up and leaves the
    /// shutdown to disposal.
    /// </summary>
    private static readonly TimeSpan BrowserCloseTimeout = TimeSpan.FromSeconds(5);

    public SteamLoginService(int port = 3000)
    {
    }

    /// <summary>
    /// Supplies BrowserPath for the browser search and the ReadPastedAddress callback for the paste
    /// fallback.
    /// </summary>
    public SteamLoginOptions Options { get; init; } = new();

    /// <summary>
    /// Wires in the real system environment and launcher. The internal overload takes both as
    /// parameters so they can be substituted.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public Task<SteamLoginResult> LoginAsync(
        Action<string>? onLoginUrl = null,
        CancellationToken cancellationToken = default)
        => LoginAsync(onLoginUrl,
            SystemBrowserEnvironment.Instance, new ChromiumLauncher(), cancellationToken);

    internal async Task<SteamLoginResult> LoginAsync(
        Action<string>? onLoginUrl,
        IBrowserEnvironment environment,
        IBrowserLauncher launcher,
        CancellationToken cancellationToken)
    {
        // The nested return path is percent-encoded as a whole, so its own ?, =, : and / reach the
        // server as %3F, %3D, %3A and %2F.
        var loginUrl = BuildLoginUrl("/app?returnUrl=rust-plus://rust-auth-session");
        // Runs before the browser search, so the caller sees the address on the paste path too.
        onLoginUrl?.Invoke(loginUrl);

        var search = new BrowserLocator(environment).Find(Options.BrowserPath);
        if (search.Browser is not { } browser)
        {
            // If any snap installs were skipped, the reason lists their paths. Otherwise it says
            // that no browser was found at all.
            var reason = search.SkippedSnapPaths.Count > 0
                ? $"Snap browsers are not supported ({string.Join(", ", search.SkippedSnapPaths)})."
                : "No Chrome, Edge, Brave or Chromium browser was found.";

            return await ReadPastedAddressAsync(reason, loginUrl, cancellationToken)
                .ConfigureAwait(false);
        }

        // Checked before the profile is created: a login cancelled now leaves nothing on disk.
        cancellationToken.ThrowIfCancellationRequested();

        var profileRoot = BrowserLaunchArguments.GetProfileRoot(browser, environment);

        LoginProfile profile;
        try
        {
            // IO and access errors from sweeping or creating the profile turn into the paste
            // fallback. Other exceptions propagate.
            LoginProfile.SweepStale(profileRoot);
            profile = LoginProfile.Create(profileRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var reason = $"Could not create the temporary browser profile: {ex.Message.TrimEnd('.')}.";
            return await ReadPastedAddressAsync(reason, loginUrl, cancellationToken).ConfigureAwait(false);
        }

        using (profile)
        {
            IBrowserSession browserSession;
            try
            {
                browserSession = await launcher
                    .LaunchAsync(browser, profile.DirectoryPath, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A launch stopped midway can still leave a browser writing its profile.
                await DeleteProfileAsync(profile, ProfileDeleteAttempts, ProfileDeleteDelay)
                    .ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                await DeleteProfileAsync(profile, ProfileDeleteAttempts, ProfileDeleteDelay)
                    .ConfigureAwait(false);
                // TrimEnd avoids a doubled full stop: a message of "Access denied." ends up as "…:
                // Access denied."
                var reason = $"Could not start {browser.Name}: {ex.Message.TrimEnd('.')}.";
                return await ReadPastedAddressAsync(reason, loginUrl, cancellationToken)
                    .ConfigureAwait(false);
            }

            var cdp = new CdpSession(browserSession.Transport);
            try
            {
                return await RustPlusAppLogin
                    .RunAsync(cdp, loginUrl, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (CdpException ex)
            {
                throw new InvalidOperationException(BrowserRejectedMessage, ex);
            }
            finally
            {
                await CloseBrowserAsync(cdp).ConfigureAwait(false);
                await DisposeQuietlyAsync(cdp).ConfigureAwait(false);
                await DisposeQuietlyAsync(browserSession).ConfigureAwait(false);
                await DeleteProfileAsync(profile, ProfileDeleteAttempts, ProfileDeleteDelay)
                    .ConfigureAwait(false);
            }
        }
    }

    public static string BuildLoginUrl(string returnUrl)
        => BuildLoginUrl("https://companion-rust.facepunch.com/login", returnUrl);

    /// <summary>
    /// A blank or whitespace-only return URL throws ArgumentException. The base is used unchecked.
    /// </summary>
    internal static string BuildLoginUrl(string loginUrlBase, string returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            throw new ArgumentException("The return URL must not be blank.", nameof(returnUrl));
        }

        return loginUrlBase + "?returnUrl=" + Uri.EscapeDataString(returnUrl);
    }

    /// <summary>
    /// Query keys are case-sensitive, so a key spelled "Token" does not count. With
    /// NumberStyles.None, steamId must be plain digits that fit a ulong: "123" passes, while "-1",
    /// " 123" and "1,000" are rejected.
    /// </summary>
    public static SteamLoginResult ParseCallback(Uri callbackUri)
    {
        var query = ParseQuery(callbackUri.Query);

        query.TryGetValue("token", out var authToken);
        if (string.IsNullOrWhiteSpace(authToken))
        {
            throw new InvalidOperationException(
                "The Facepunch login callback carried no 'token' parameter. The login contract has " +
                "likely changed upstream — re-check RegistrationConstants against rustplus.js.");
        }

        if (!query.TryGetValue("steamId", out var steamIdText) ||
            !ulong.TryParse(steamIdText, NumberStyles.None, CultureInfo.InvariantCulture, out var steamId))
        {
            throw new InvalidOperationException(
                "The Facepunch login callback carried no usable 'steamId' parameter. The login contract " +
                "has likely changed upstream — re-check RegistrationConstants against rustplus.js.");
        }

        return new SteamLoginResult(steamId, authToken);
    }

    /// <summary>
    /// The header prefix is stripped before the quotes, so a quoted line that still starts with
    /// "location:" keeps the prefix and fails the address check.
    /// </summary>
    public static SteamLoginResult ParsePastedAddress(string pasted)
    {
        if (pasted is null)
        {
            throw new ArgumentNullException(nameof(pasted));
        }

        var address = pasted.Trim();

        // Accept a copied header line and an address wrapped in quotes.
        if (address.StartsWith("location:", StringComparison.OrdinalIgnoreCase))
        {
            // 9 is the length of "location:".
            address = address[9..].Trim();
        }

        if (address.Length >= 2 && address[0] == '"' && address[^1] == '"')
        {
            address = address[1..^1];
        }

        // The scheme prefix is matched ignoring case, and the whole string must still parse as an
        // absolute URI.
        if (!address.StartsWith("rust-plus://rust-auth-session", StringComparison.OrdinalIgnoreCase) ||
            !Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException(NotTheLoginAddressMessage);
        }

        return ParseCallback(uri);
    }

    internal static async Task DeleteProfileAsync(
        LoginProfile profile,
        int attempts,
        TimeSpan delay)
        => await profile.TryDeleteAsync(attempts, delay).ConfigureAwait(false);

    private static async Task CloseBrowserAsync(CdpSession cdp)
    {
        using var timeout = new CancellationTokenSource(BrowserCloseTimeout);
        try
        {
            // Every failure here is swallowed, including the timeout's own cancellation.
            await cdp.SendAsync("Browser.close", null, timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Disposing the session closes the transport, taking the browser process down.
        }
    }

    /// <summary>
    /// Swallows every exception so that the cleanup steps after it still run.
    /// </summary>
    private static async Task DisposeQuietlyAsync(IAsyncDisposable disposable)
    {
        try
        {
            await disposable.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private async Task<SteamLoginResult> ReadPastedAddressAsync(
        string reason,
        string loginUrl,
        CancellationToken cancellationToken)
    {
        // Without a callback, the reason, the instructions and the login address all go into the
        // exception message, so a caller with no input still gets them. A wrong paste throws from
        // ParsePastedAddress and is not asked again.
        var read = Options.ReadPastedAddress ??
            throw new InvalidOperationException($"{reason} {PasteInstructions} Login address: {loginUrl}");

        var pasted = await read(reason, cancellationToken).ConfigureAwait(false);
        return ParsePastedAddress(pasted);
    }

    /// <summary>
    /// Splits at the first '=', so values may contain '='. A later duplicate key overwrites an
    /// earlier one, and a pair without '=' gets an empty value. For example,
    /// "?a=1&amp;&amp;b&amp;a=2=3" gives a = "2=3" and b = "". UrlDecode also turns '+' into a
    /// space.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // TrimStart removes every leading '?', and an empty query returns an empty dictionary.
        var trimmed = query.TrimStart('?');
        if (trimmed.Length == 0)
        {
            return values;
        }

        foreach (var pair in trimmed.Split('&'))
        {
            if (pair.Length == 0)
            {
                continue;
            }

            var separator = pair.IndexOf('=');
            if (separator < 0)
            {
                values[WebUtility.UrlDecode(pair)] = string.Empty;
                continue;
            }

            var key = WebUtility.UrlDecode(pair[..separator]);
            values[key] = WebUtility.UrlDecode(pair[(separator + 1)..]);
        }

        return values;
    }
}
