/*
 * Tests drive SteamLoginService and its browser, CDP and paste pieces, mostly through in-process
 * fakes. NoBrowsers answers environment lookups from a fixed file list, a PATH string and stored
 * file heads. FailingLauncher fails every launch, and EchoTransport answers CDP commands from a
 * channel. Only the first test launches a real process: the script named by BrowserPath. It then
 * checks the login against an admin endpoint whose base address comes from the STANDIN_ADMIN
 * variable, so it needs that variable set.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RustPlusApi.Fcm.Registration.Steps;
using RustPlusApi.Fcm.Registration.Steps.Browser;
using RustPlusApi.Fcm.Registration.Steps.Cdp;
using Xunit;

public class SteamLoginTests
{
    [Fact]
    public async Task LoginAsync_signs_in_through_a_local_chromium_and_removes_its_profile()
    {
        string? shown = null;
        var service = new SteamLoginService
        {
            Options = new SteamLoginOptions { BrowserPath = Path.Combine(AppContext.BaseDirectory, "chromium-stand-in.sh") }
        };

        // The callback records the login address the service shows; the 90-second token bounds the
        // whole browser login.
        var result = await service.LoginAsync(url => shown = url, new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token);

        Assert.Equal("https://companion-rust.facepunch.com/login?returnUrl=%2Fapp%3FreturnUrl%3Drust-plus%3A%2F%2Frust-auth-session", shown);
        using var admin = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("STANDIN_ADMIN")!) };
        var logins = await admin.GetFromJsonAsync<JsonElement[]>("/admin/logins");
        // The returned token and SteamID must match one recorded login; steamId is compared as
        // decimal text of the ulong.
        Assert.Contains(logins!, login => login.GetProperty("token").GetString() == result.Token
                                          && login.GetProperty("steamId").GetString() == result.SteamId.ToString());
        // With no flatpak id the profile root is under LocalApplicationData. It must exist, or
        // GetDirectories throws DirectoryNotFoundException. Empty means the per-login profile
        // folder was removed.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RustPlusApi", "login-profiles");
        Assert.Empty(Directory.GetDirectories(root));
    }

    [Fact]
    public async Task Without_a_browser_the_pasted_address_is_read_and_parsed()
    {
        string? reason = null;
        var service = new SteamLoginService
        {
            Options = new SteamLoginOptions
            {
                ReadPastedAddress = (why, _) => { reason = why; return Task.FromResult("location: \"rust-plus://rust-auth-session?token=abc&steamId=76561198000000001\""); }
            }
        };

        // NoBrowsers finds no browser, so the paste callback receives the not-found reason. The
        // pasted text wraps the address in a location prefix and quotes, yet still gives SteamID
        // 76561198000000001 and token "abc".
        var result = await service.LoginAsync(null, new NoBrowsers(), new FailingLauncher(), CancellationToken.None);

        Assert.Equal("No Chrome, Edge, Brave or Chromium browser was found.", reason);
        Assert.Equal(new SteamLoginResult(76561198000000001, "abc"), result);
    }

    [Fact]
    public async Task Without_a_browser_or_paste_callback_the_error_carries_instructions_and_address()
    {
        // With no ReadPastedAddress, the service throws instead. The message holds
        // PasteInstructions and ends with the login address.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new SteamLoginService().LoginAsync(null, new NoBrowsers(), new FailingLauncher(), CancellationToken.None));

        Assert.Contains(SteamLoginService.PasteInstructions, error.Message);
        Assert.EndsWith("Login address: " + SteamLoginService.BuildLoginUrl("/app?returnUrl=rust-plus://rust-auth-session"), error.Message);
    }

    [Fact]
    public async Task A_failed_launch_falls_back_to_the_paste_path_and_deletes_the_profile()
    {
        // NoBrowsers returns this folder for home and for every special folder, so the profile
        // root becomes home/RustPlusApi/login-profiles.
        var home = Directory.CreateTempSubdirectory().FullName;
        string? reason = null;
        var service = new SteamLoginService
        {
            Options = new SteamLoginOptions
            {
                BrowserPath = "/opt/fake/brave",
                ReadPastedAddress = (why, _) => { reason = why; return Task.FromResult("rust-plus://rust-auth-session?token=t&steamId=5"); }
            }
        };

        // /opt/fake/brave is listed as an existing file, so the explicit BrowserPath is accepted.
        // FailingLauncher then throws, and its message is folded into the paste reason.
        var result = await service.LoginAsync(null, new NoBrowsers(home, "/opt/fake/brave"), new FailingLauncher(), CancellationToken.None);

        Assert.Equal("Could not start brave: Access denied.", reason);
        Assert.Equal(5UL, result.SteamId);
        // The profile folder created for the failed launch must be gone, while its root remains
        // for GetDirectories to list.
        Assert.Empty(Directory.GetDirectories(Path.Combine(home, "RustPlusApi", "login-profiles")));
    }

    /// <summary>
    /// Each input here is refused: an https address instead of rust-plus, a capitalised Token key,
    /// a negative steamId, and location text with quotes around the whole line.
    /// </summary>
    [Theory]
    [InlineData("https://companion-rust.facepunch.com/app?token=abc&steamId=1")]
    [InlineData("rust-plus://rust-auth-session?Token=abc&steamId=1")]
    [InlineData("rust-plus://rust-auth-session?token=abc&steamId=-1")]
    [InlineData("\"location: rust-plus://rust-auth-session?token=abc&steamId=1\"")]
    public void Pasted_addresses_that_are_not_a_usable_callback_are_refused(string pasted)
        => Assert.Throws<InvalidOperationException>(() => SteamLoginService.ParsePastedAddress(pasted));

    [Fact]
    public void Snap_browsers_on_the_path_are_skipped_and_reported()
    {
        // chromium-browser on PATH is a script whose head execs /snap/bin/chromium. Reading that
        // head lets the locator treat it as a snap wrapper. Both paths are skipped and reported in
        // PATH order, /snap/bin before /usr/bin.
        var environment = new NoBrowsers(files: ["/snap/bin/chromium", "/usr/bin/chromium-browser"])
        {
            Path = "/snap/bin:/usr/bin",
            Heads = { ["/usr/bin/chromium-browser"] = "#!/bin/sh\nexec /snap/bin/chromium \"$@\"" }
        };

        // Find(null) searches without an explicit path; with no directories and only these two
        // files, nothing else can be found.
        var search = new BrowserLocator(environment).Find(null);

        Assert.Null(search.Browser);
        Assert.Equal(["/snap/bin/chromium", "/usr/bin/chromium-browser"], search.SkippedSnapPaths);
    }

    [Fact]
    public async Task CdpSession_matches_replies_by_id_and_turns_error_replies_into_CdpException()
    {
        // Before each real reply, EchoTransport sends an event and a reply whose id is 100 higher.
        // The session must therefore route by id and pass over ids it has no pending slot for.
        var transport = new EchoTransport();
        await using var session = new CdpSession(transport);

        var ok = await session.SendAsync("Page.enable", null, CancellationToken.None);
        var failure = await Assert.ThrowsAsync<CdpException>(() => session.SendAsync("Fail.now", null, CancellationToken.None));

        Assert.Equal("Page.enable", ok.GetProperty("echo").GetString());
        // The error's message field becomes the exception message; its code -32601 is not carried.
        Assert.Equal("'Fail.now' wasn't found", failure.Message);
    }

    /// <summary>Answers every command out of order: the error for a failing one before an unrelated id.</summary>
    private sealed class EchoTransport : ICdpTransport
    {
        /// <summary>
        /// SendAsync queues replies and the session's receive loop reads them in order.
        /// ReceiveAsync never returns null, so the session stays open until disposal cancels the
        /// read.
        /// </summary>
        private readonly System.Threading.Channels.Channel<string> replies = System.Threading.Channels.Channel.CreateUnbounded<string>();

        public Task SendAsync(string message, CancellationToken cancellationToken)
        {
            using var command = JsonDocument.Parse(message);
            var id = command.RootElement.GetProperty("id").GetInt32();
            var method = command.RootElement.GetProperty("method").GetString();
            replies.Writer.TryWrite(JsonSerializer.Serialize(new { method = "Page.loadEventFired", @params = new { } }));
            replies.Writer.TryWrite(JsonSerializer.Serialize(new { id = id + 100, result = new { } }));
            replies.Writer.TryWrite(method == "Fail.now"
                ? JsonSerializer.Serialize(new { id, error = new { code = -32601, message = $"'{method}' wasn't found" } })
                : JsonSerializer.Serialize(new { id, result = new { echo = method } }));
            return Task.CompletedTask;
        }

        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
            => await replies.Reader.ReadAsync(cancellationToken);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Files exist only when listed, and no directory exists. Home and every special folder are the
    /// given home, and PATH is the only variable set. A path without a stored head reads as null,
    /// as an unreadable file would.
    /// </summary>
    private sealed class NoBrowsers(string home = "/nonexistent", params string[] files) : IBrowserEnvironment
    {
        public string Path { get; init; } = "";
        public Dictionary<string, string> Heads { get; } = new();
        public bool IsWindows => false;
        public bool IsMacOS => false;
        public string HomeDirectory => home;
        public bool FileExists(string path) => files.Contains(path);
        public bool DirectoryExists(string path) => false;
        public string GetFolderPath(Environment.SpecialFolder folder) => home;
        public string? GetEnvironmentVariable(string name) => name == "PATH" ? Path : null;
        public string? ReadFileHead(string path, int maxBytes) => Heads.GetValueOrDefault(path);
    }

    /// <summary>
    /// Every launch fails with UnauthorizedAccessException("Access denied."), which the service
    /// turns into the paste reason.
    /// </summary>
    private sealed class FailingLauncher : IBrowserLauncher
    {
        public Task<IBrowserSession> LaunchAsync(BrowserInfo browser, string profileDirectory, CancellationToken cancellationToken)
            => Task.FromException<IBrowserSession>(new UnauthorizedAccessException("Access denied."));
    }
}
