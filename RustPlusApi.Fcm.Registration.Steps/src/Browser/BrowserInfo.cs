/*
 * What the browser search found and what a launch hands back: the browser to start (with the
 * arguments that go before the project's own, such as flatpak's "run APP"), the search result with
 * the snap paths passed over, the launcher and the running session that owns the CDP transport.
 */
using RustPlusApi.Fcm.Registration.Steps.Cdp;

namespace RustPlusApi.Fcm.Registration.Steps.Browser;

internal sealed record BrowserInfo(string Name, string ExecutablePath, string[] LeadingArguments, string? FlatpakAppId);

internal sealed record BrowserSearchResult(BrowserInfo? Browser, IReadOnlyList<string> SkippedSnapPaths);

internal interface IBrowserLauncher
{
    Task<IBrowserSession> LaunchAsync(BrowserInfo browser, string profileDirectory, CancellationToken cancellationToken);
}

internal interface IBrowserSession : IAsyncDisposable
{
    ICdpTransport Transport { get; }
}
