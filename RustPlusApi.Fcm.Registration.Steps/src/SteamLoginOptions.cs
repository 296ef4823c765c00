/*
 * Settings for SteamLoginService: an explicit browser to launch, and the callback that asks the
 * user for the pasted rust-plus:// address when no browser can be used.
 */
namespace RustPlusApi.Fcm.Registration.Steps;

public sealed class SteamLoginOptions
{
    /// <summary>Browser executable to launch; null or empty searches the usual install places.</summary>
    public string? BrowserPath { get; init; }

    /// <summary>Gets the reason the browser path was left and returns the address the user pasted.</summary>
    public Func<string, CancellationToken, Task<string>>? ReadPastedAddress { get; init; }
}
