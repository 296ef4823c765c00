/*
 * Tests for the desktop client: BridatorApi runs against an in-process HttpListener that checks
 * each request's path, headers and JSON body and replies with scripted statuses, cookies and event
 * streams. Sign-in, the notice stream and sign-out are checked this way. Notice routing and text,
 * and the NoticeLinks tokens, are checked without a server. DesktopUpdatesTests signs release
 * records with a private key taken from a manifest resource, then checks DesktopUpdates' version,
 * signature and format rules, and its size and hash checks while copying.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Bridator.Desktop;

/// <summary>Runs BridatorApi against a local HTTP listener that plays the Bridator server.</summary>
public sealed class BridatorApiTests
{
    /// <summary>
    /// A 43-character token that the sign-in server sets as the session cookie and that the other
    /// tests give to a preset Session.
    /// </summary>
    static readonly string Token = new('t', 43);

    /// <summary>Serves each request with <paramref name="handle" /> until the test ends.</summary>
    static Uri Serve(Func<HttpListenerContext, string, Task> handle)
    {
        // HttpListener prefixes need a concrete port, so a TcpListener bound to port 0 lets the
        // system pick a free one, which is read and released before the HttpListener claims it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The accept loop runs in the background for as long as the listener is listening, and the
        // listener is never stopped here.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The whole request body is read before the handler runs, so handlers get it as a
                // string; a request with no body gives an empty string.
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Each request gets its own task, so a response held open, like the notice
                // stream's 30-second delay, does not stop later requests from being accepted.
                _ = Task.Run(async () =>
                {
                    // The response is closed only after the handler finishes. Listener, IO and
                    // disposal errors are swallowed, as when the client cancels in the middle of a
                    // stream.
                    try { await handle(context, body); context.Response.Close(); }
                    catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
                });
            }
        });
        return new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// The status is set before any bytes are written. Empty text writes zero bytes and sets no
    /// content type, which gives bare 202, 204, 401, 410 and 500 replies.
    /// </summary>
    static async Task Write(HttpListenerResponse response, int status, string text = "")
    {
        response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(text);
        if (text.Length > 0) response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(bytes);
    }

    [Fact]
    public async Task SignInStartsWithTheVerifierHashAndRedeemsIntoASession()
    {
        // The start request must carry the lowercase hex SHA-256 of this verifier as "proof", and
        // each redeem must carry the verifier itself.
        const string verifier = "client-verifier";
        var flowId = Guid.NewGuid();
        // The first redeem is answered 202 and the second sets the cookie with 204, so
        // WaitForSignInAsync has to poll again; the start reply's interval of 1 sets the pause.
        var redeems = 0;
        var origin = Serve(async (context, body) =>
        {
            var json = JsonDocument.Parse(body).RootElement;
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/api/auth/desktop/start":
                    Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))),
                        json.GetProperty("proof").GetString());
                    Assert.StartsWith("http://127.0.0.1:", context.Request.Headers["Origin"]);
                    await Write(context.Response, 200,
                        $$"""{"id":"{{flowId}}","pin":"123456","expiresIn":60,"interval":1}""");
                    break;
                case "/api/auth/desktop/redeem":
                    Assert.Equal(verifier, json.GetProperty("verifier").GetString());
                    Assert.Equal(flowId, json.GetProperty("id").GetGuid());
                    // Interlocked because handler tasks run at the same time.
                    if (Interlocked.Increment(ref redeems) == 1) { await Write(context.Response, 202); break; }
                    // The cookie's Expires is one day ahead in RFC 1123 form ("R"), and
                    // api.Session.Token is expected to be taken from this cookie.
                    context.Response.Headers.Add("Set-Cookie",
                        $"{BridatorApi.CookieName}={Token}; Path=/; Expires={DateTime.UtcNow.AddDays(1):R}; HttpOnly");
                    await Write(context.Response, 204);
                    break;
            }
        });
        using var api = new BridatorApi(origin);

        var flow = await api.BeginSignInAsync(verifier, CancellationToken.None);
        Assert.True(await api.WaitForSignInAsync(flow, verifier, CancellationToken.None));

        Assert.Equal("123456", flow.Pin);
        // Two redeems show that exactly one 202 was followed by the successful one.
        Assert.Equal(2, redeems);
        Assert.Equal(Token, api.Session?.Token);
    }

    [Fact]
    public async Task SignInFailsOnAnInvalidFlowOrAGoneRedeem()
    {
        // Apart from the five-digit pin, this start reply matches the valid one, so the pin is
        // what BeginSignInAsync rejects. Every other path gets 410.
        var origin = Serve((context, _) => context.Request.Url!.AbsolutePath == "/api/auth/desktop/start"
            ? Write(context.Response, 200, $$"""{"id":"{{Guid.NewGuid()}}","pin":"12345","expiresIn":60,"interval":1}""")
            : Write(context.Response, 410));
        using var api = new BridatorApi(origin);

        await Assert.ThrowsAsync<InvalidDataException>(() => api.BeginSignInAsync("v", CancellationToken.None));
        // A 410 on redeem makes WaitForSignInAsync return false rather than throw, and no session
        // is stored.
        Assert.False(await api.WaitForSignInAsync(new SignIn(Guid.NewGuid(), "123456", 60, 1), "v", CancellationToken.None));
        Assert.Null(api.Session);
    }

    [Fact]
    public async Task NoticeStreamHandsOnEachNotice()
    {
        var origin = Serve(async (context, _) =>
        {
            Assert.Equal("/api/desktop/notices", context.Request.Url!.AbsolutePath);
            // FollowNoticesAsync must send the session token in the Cookie header.
            Assert.Contains(Token, context.Request.Headers["Cookie"]);
            context.Response.ContentType = "text/event-stream";
            foreach (var id in new[] { "1", "2" })
            {
                // Each notice is one server-sent event: a "data:" line holding JSON, ended by a
                // blank line. It is flushed at once so the client sees it before the stream ends.
                var line = Encoding.UTF8.GetBytes(
                    $$"""data: {"id":"{{id}}","kind":"alarm","detail":"","title":"","playerId":"","grid":"G12"}""" + "\n\n");
                await context.Response.OutputStream.WriteAsync(line);
                await context.Response.OutputStream.FlushAsync();
            }
            // The stream is held open, so the call can only end through cancellation, not through
            // the end of the stream.
            await Task.Delay(TimeSpan.FromSeconds(30));
        });
        using var api = new BridatorApi(origin) { Session = new Session(Token, DateTime.UtcNow.AddDays(1)) };
        // The 20-second limit stops a hung test; normally the callback cancels after the second
        // notice.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var received = new List<Notice>();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.FollowNoticesAsync(notice =>
        {
            received.Add(notice);
            if (received.Count == 2) stop.Cancel();
        }, stop.Token));

        Assert.Equal(["1", "2"], received.Select(notice => notice.Id));
        // For an "alarm" with an empty detail, the body is the grid line ("G12") followed by the
        // alarm's fixed text on a second line.
        Assert.Equal("Квадрат G12\nСработала умная сигнализация.", received[0].Body);
    }

    [Fact]
    public async Task NoticeStreamReportsALostSession()
    {
        var origin = Serve((context, _) => Write(context.Response, 401));
        using var api = new BridatorApi(origin) { Session = new Session(Token, DateTime.UtcNow.AddDays(1)) };

        // A 401 makes FollowNoticesAsync return false without calling the callback.
        Assert.False(await api.FollowNoticesAsync(_ => Assert.Fail("no notice expected"), CancellationToken.None));
    }

    [Fact]
    public async Task SignOutDropsTheSessionOnlyAfterTheServerConfirms()
    {
        // The handler reads this captured variable on each request, so the first sign-out gets 500
        // and the second gets 204.
        var status = 500;
        var origin = Serve((context, _) =>
        {
            Assert.Equal("/api/auth/logout", context.Request.Url!.AbsolutePath);
            return Write(context.Response, status);
        });
        using var api = new BridatorApi(origin) { Session = new Session(Token, DateTime.UtcNow.AddDays(1)) };

        await Assert.ThrowsAsync<HttpRequestException>(() => api.SignOutAsync(CancellationToken.None));
        Assert.NotNull(api.Session);
        status = 204;
        await api.SignOutAsync(CancellationToken.None);
        Assert.Null(api.Session);
    }

    [Fact]
    public void NoticeRoutesDegradeAndLinksResolve()
    {
        var player = Guid.NewGuid();
        // A tracker notice routes to its player's page only when the player id parses as a GUID.
        // Otherwise it falls back to "/players", and an unknown kind falls back to "/dashboard".
        Assert.Equal($"/players/{player}", new Notice("1", "tracker", "", "T", player.ToString(), "").Route);
        Assert.Equal("/players", new Notice("1", "tracker", "", "T", "not-a-guid", "").Route);
        Assert.Equal("/dashboard", new Notice("1", "unknown", "", "T", "", "").Route);
        var upkeep = new Notice("1", "upkeep", "", "T", "", " ");
        // For upkeep, the heading and body are fixed text even though one argument is only
        // whitespace.
        Assert.Equal(("Содержание базы", "Закончилась защита шкафа."), (upkeep.Heading, upkeep.Body));
        var wipe = new Notice("1", "wipe", " ", "T", "", "");
        // A wipe routes to "/servers", takes "T" as its heading and has an empty body.
        Assert.Equal(("/servers", "T", ""), (wipe.Route, wipe.Heading, wipe.Body));

        var links = new NoticeLinks();
        var token = links.Add(new Notice("1", "decay", "", "T", "", ""));
        // Resolve only accepts the token behind "notice="; the bare token gives null, and after
        // Clear every token gives null.
        Assert.Equal("/decay?tab=targets", links.Resolve("notice=" + token));
        Assert.Null(links.Resolve(token));
        links.Clear();
        Assert.Null(links.Resolve("notice=" + token));
    }
}

/// <summary>Checks the signed update rules with the test half of the embedded update key.</summary>
public sealed class DesktopUpdatesTests
{
    /// <summary>
    /// A 1000-byte installer whose SHA-256 is taken below.
    /// </summary>
    static readonly byte[] Installer = Encoding.UTF8.GetBytes(new string('x', 1000));

    /// <summary>
    /// The signature covers "Bridator/win-x64/v1", version, size and hash, one per line, signed
    /// with RSA-PSS over SHA-256. Changing any of these after signing breaks verification.
    /// </summary>
    static WindowsRelease Signed(string version, long size, string sha256)
    {
        using var stream = typeof(DesktopUpdatesTests).Assembly.GetManifestResourceStream("UpdatePrivateKey")!;
        using var rsa = RSA.Create();
        rsa.ImportFromPem(new StreamReader(stream).ReadToEnd());
        var signature = rsa.SignData(Encoding.UTF8.GetBytes($"Bridator/win-x64/v1\n{version}\n{size}\n{sha256}"),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new WindowsRelease(version, size, sha256, Convert.ToBase64String(signature));
    }

    /// <summary>
    /// Convert.ToHexString gives 64 uppercase hex characters.
    /// </summary>
    static readonly string Hash = Convert.ToHexString(SHA256.HashData(Installer));

    [Fact]
    public void OnlyAValidlySignedHigherReleaseIsNewer()
    {
        Assert.True(DesktopUpdates.IsNewer(Signed("1.2.3", Installer.Length, Hash)));
        Assert.False(DesktopUpdates.IsNewer(Signed(DesktopUpdates.Current, Installer.Length, Hash)));
        // Changing the size after signing makes verification fail with CryptographicException.
        Assert.Throws<CryptographicException>(() =>
            DesktopUpdates.IsNewer(Signed("1.2.3", Installer.Length, Hash) with { Size = 999 }));
        // A two-part version or a non-hex, too-short hash gives InvalidDataException even though
        // the record is validly signed.
        Assert.Throws<InvalidDataException>(() => DesktopUpdates.IsNewer(Signed("1.2", Installer.Length, Hash)));
        Assert.Throws<InvalidDataException>(() => DesktopUpdates.IsNewer(Signed("1.2.3", Installer.Length, "abc")));
    }

    [Fact]
    public async Task CopyChecksSizeAndHash()
    {
        var progress = new List<int>();
        var copy = new MemoryStream();
        // CopyAsync copies the whole stream and reports progress as a percentage; the last report
        // is 100.
        await Signed("1.2.3", Installer.Length, Hash).CopyAsync(new MemoryStream(Installer), copy, progress.Add, CancellationToken.None);
        Assert.Equal(Installer, copy.ToArray());
        Assert.Equal(100, progress[^1]);

        // A 64-zero hash matches in form but not in content, so the copy fails with
        // CryptographicException. A declared size of 10 against 1000 bytes gives
        // InvalidDataException instead.
        await Assert.ThrowsAsync<CryptographicException>(() => Signed("1.2.3", Installer.Length, new string('0', 64))
            .CopyAsync(new MemoryStream(Installer), new MemoryStream(), _ => { }, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => Signed("1.2.3", 10, Hash)
            .CopyAsync(new MemoryStream(Installer), new MemoryStream(), _ => { }, CancellationToken.None));
    }
}
