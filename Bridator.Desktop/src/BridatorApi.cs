/*
 * Holds the desktop client's session and alert model, and talks to the server over HTTP. Notice
 * turns an alert's kind, ids and text into an in-app route, a heading and a body, and falls back
 * to coarser values when a field is blank or the kind is unknown. BridatorApi keeps one cookie
 * container that is shared by its lazily built HttpClient and its Session property, so a cookie
 * the server sets on a response becomes the session the property reads. Sign-in runs in order:
 * BeginSignInAsync sends a hash of a verifier held by the client, then WaitForSignInAsync polls
 * with that same verifier until the server answers. SignOutAsync posts the logout and only then
 * drops the local cookie.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridator.Desktop;

/// <summary>A signed-in session held as a cookie.</summary>
/// <param name="Token">Session token as stored in the cookie.</param>
/// <param name="Expiry">UTC instant at which the session expires.</param>
internal sealed record Session(string Token, DateTime Expiry);

/// <summary>A notification pushed by the server.</summary>
/// <param name="Id">Identifier of the notification.</param>
/// <param name="Kind">Kind of the alert, which selects route, heading and default body.</param>
/// <param name="Detail">Optional human-readable detail; empty string if none.</param>
/// <param name="Title">Optional human-readable title.</param>
/// <param name="PlayerId">Player the alert refers to; empty string if none.</param>
/// <param name="Grid">Grid square the alert refers to; empty string if none.</param>
internal sealed record Notice(string Id, string Kind, string Detail, string Title, string PlayerId, string Grid)
{
    /// <summary>Deep-link inside the app. Unknown kinds and malformed ids degrade to coarser pages, never to an invalid route.</summary>
    internal string Route => Kind switch
    {
        "tracker" => Guid.TryParse(PlayerId, out var id) ? $"/players/{id}" : "/players",
        "alarm" or "upkeep" => "/devices",
        "decay" => "/decay?tab=targets",
        "wipe" => "/servers",
        _ => "/dashboard",
    };

    /// <summary>Notification heading.</summary>
    internal string Heading => Kind switch
    {
        "alarm" => "Тревога на базе",
        "upkeep" => "Содержание базы",
        _ => string.IsNullOrWhiteSpace(Title) ? "Bridator" : Title,
    };

    /// <summary>Notification body.</summary>
    internal string Body
    {
        // A blank Detail falls back to a fixed sentence for alarm and upkeep and to an empty
        // string for any other kind.
        get
        {
            var detail = string.IsNullOrWhiteSpace(Detail)
                ? Kind switch
                {
                    "alarm" => "Сработала умная сигнализация.",
                    "upkeep" => "Закончилась защита шкафа.",
                    _ => "",
                }
                : Detail;
            // A non-blank Grid adds a grid line before the detail; for example, an alarm with grid
            // G12 and no detail yields the grid line, a newline, then the alarm sentence.
            return string.IsNullOrWhiteSpace(Grid) ? detail : $"Квадрат {Grid}\n{detail}";
        }
    }
}

/// <summary>The desktop slice of the Bridator HTTP API.</summary>
internal sealed class BridatorApi(Uri origin) : IDisposable
{
    /// <summary>
    /// Serves as the request base address, the cookie scope and the source of the Origin header.
    /// </summary>
    private Uri _origin = origin;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private HttpClient? client;
    /// <summary>Name of the session cookie.</summary>
    internal const string CookieName = "bridator_session";
    /// <summary>
    /// The handler stores cookies set by the server in this container, which is how the Session
    /// property sees a session after the redeem call.
    /// </summary>
    private readonly CookieContainer cookies = new();
    /// <summary>
    /// The client is built on first use and reused after that. With redirects turned off, a 3xx
    /// response reaches the callers unchanged, and each request gives up after 15 seconds.
    /// </summary>
    private HttpClient Client => client ??= new HttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        CookieContainer = cookies,
    }) { BaseAddress = _origin, Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Current session read from the cookie; a malformed or expired cookie yields <c>null</c>.</summary>
    internal Session? Session
    {
        get
        {
            var cookie = cookies.GetCookies(_origin)[CookieName];
            // The cookie is accepted only if its value is exactly 43 characters, it is not flagged
            // expired, and its expiry is still in the future.
            return cookie is { Value.Length: 43, Expired: false } && cookie.Expires.ToUniversalTime() > DateTime.UtcNow
                ? new Session(cookie.Value, cookie.Expires.ToUniversalTime())
                : null;
        }
        set
        {
            if (value is null)
            {
                // Null clears the session by flagging the stored cookie expired; when no cookie is
                // present, nothing changes.
                var cookie = cookies.GetCookies(_origin)[CookieName];
                if (cookie is not null) cookie.Expired = true;
            }
            else
                cookies.Add(_origin, new Cookie(CookieName, value.Token, "/")
                {
                    HttpOnly = true,
                    Secure = _origin.Scheme == "https",
                    Expires = value.Expiry,
                });
        }
    }

    /// <summary>Sends a POST request with an <c>Origin</c> header.</summary>
    /// <param name="path">Path relative to the server origin.</param>
    /// <param name="body">Body to serialize as JSON; null sends no body.</param>
    /// <param name="cancellation">Cancels the operation if requested.</param>
    private async Task<HttpResponseMessage> PostAsync(string path, object? body, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        // The header carries only the scheme, host and port of the origin, without any path.
        request.Headers.Add("Origin", _origin.GetLeftPart(UriPartial.Authority));
        // With a null body the request is sent with no content at all, which is how the logout is
        // sent.
        if (body is not null) request.Content = JsonContent.Create(body);
        return await Client.SendAsync(request, cancellation);
    }

    /// <summary>Start sign-in. Only the SHA-256 hash of the verifier is sent here; the verifier itself is sent when the session is redeemed.</summary>
    /// <param name="verifier">Secret known only to this client.</param>
    /// <param name="cancellation">Cancels the operation if requested.</param>
    /// <returns>The pending sign-in flow.</returns>
    internal async Task<SignIn> BeginSignInAsync(string verifier, CancellationToken cancellation)
    {
        // The challenge is the lowercase hex SHA-256 of the UTF-8 verifier, 64 characters long.
        var challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        using var response = await PostAsync("/api/auth/desktop/start", new { proof = challenge }, cancellation);
        response.EnsureSuccessStatusCode();
        var flow = await response.Content.ReadFromJsonAsync<SignIn>(cancellation);
        // A flow is rejected if it is null, has an expiry outside 1 to 300 seconds, has a
        // non-positive interval, has a PIN that is not 6 characters, or has an empty id.
        if (flow is not { ExpiresIn: > 0 and <= 300, Interval: > 0, Pin.Length: 6, Id: var id } || id == Guid.Empty)
            throw new InvalidDataException("Сервер вернул недействительный код.");
        return flow;
    }

    /// <summary>Polls until the sign-in is approved, rejected or expired.</summary>
    /// <param name="flow">Flow state from <see cref="BeginSignInAsync" />. A <c>429</c> stretches the interval rather than abandoning the flow.</param>
    /// <param name="verifier">The verifier whose hash was sent in <see cref="BeginSignInAsync" />.</param>
    /// <param name="cancellation">Cancels the operation if requested.</param>
    internal async Task<bool> WaitForSignInAsync(SignIn flow, string verifier, CancellationToken cancellation)
    {
        var deadline = DateTime.UtcNow.AddSeconds(flow.ExpiresIn);
        // The delay is never under 3 seconds; a server interval of 1 is raised to 3.
        var delay = TimeSpan.FromSeconds(Math.Max(3, flow.Interval));
        // A poll is started only if its delay ends before the deadline. With ExpiresIn 300 and a
        // 5-second delay, this allows at most 59 polls.
        while (DateTime.UtcNow + delay < deadline)
        {
            await Task.Delay(delay, cancellation);
            using var response = await PostAsync("/api/auth/desktop/redeem",
                new { flow.Id, verifier }, cancellation);
            switch (response.StatusCode)
            {
                case HttpStatusCode.NoContent:
                    // Returns true only when a valid session cookie now sits in the container.
                    return Session is not null; // Empty 204 means the server sent a session cookie.
                // 202 means the sign-in is still pending, so polling continues at the current
                // delay.
                case HttpStatusCode.Accepted:
                    continue;
                case HttpStatusCode.TooManyRequests:
                    delay = TimeSpan.FromSeconds(15); // Stop polling faster than once per 15 s.
                    continue;
                // 410 ends the flow as failed.
                case HttpStatusCode.Gone:
                    return false;
                default:
                    // Throws for any status that is not 2xx; any other 2xx ends the flow with
                    // false.
                    response.EnsureSuccessStatusCode();
                    return false;
            }
        }
        // The deadline passed with no final answer.
        return false;
    }

    /// <param name="cancellation">Cancels the in-flight operation when the token is triggered.</param>
    internal async Task SignOutAsync(CancellationToken cancellation)
    {
        using var response = await PostAsync("/api/auth/logout", null, cancellation);
        response.EnsureSuccessStatusCode();
        // The local cookie is cleared only after the server confirms the logout; a failed logout
        // throws first and leaves the session in place.
        Session = null;
    }

    /// <summary>Pause before the notice stream is opened again after it ended or failed.</summary>
    private static readonly TimeSpan NoticeRetry = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Follows the server's notice stream, server-sent events whose data lines each hold one notice
    /// as JSON, and opens it again after it ends or fails. Returns false once the session is gone:
    /// the cookie expired or the server answers 401 or 403.
    /// </summary>
    /// <param name="onNotice">Receives each notice, on the caller's context.</param>
    /// <param name="cancellation">Ends the stream; the wait then throws OperationCanceledException.</param>
    internal async Task<bool> FollowNoticesAsync(Action<Notice> onNotice, CancellationToken cancellation)
    {
        while (Session is not null)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "/api/desktop/notices");
                request.Headers.Accept.ParseAdd("text/event-stream");
                // Only the headers fall under the client's 15-second timeout; the stream itself stays open.
                using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return false;
                response.EnsureSuccessStatusCode();
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellation));
                while (await reader.ReadLineAsync(cancellation) is { } line)
                {
                    if (line.StartsWith("data:", StringComparison.Ordinal)
                        && JsonSerializer.Deserialize<Notice>(line[5..], Json) is { } notice)
                        onNotice(notice);
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException
                or TaskCanceledException && !cancellation.IsCancellationRequested)
            {
            }
            await Task.Delay(NoticeRetry, cancellation);
        }
        return false;
    }

    /// <summary>Frees every owned resource. Safe to call multiple times.</summary>
    public void Dispose() => client?.Dispose();
}
