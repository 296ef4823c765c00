/*
 * Waits for a started browser's DevTools endpoint: first for the port it writes to the
 * DevToolsActivePort file in its profile, then for a page target on that port, whose WebSocket
 * address the CDP transport connects to. Each wait polls until its timeout and then throws
 * TimeoutException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace RustPlusApi.Fcm.Registration.Steps.Browser;

/// <summary>
/// Polls for the two things a freshly started browser has to publish before CDP can connect: the
/// debugging port file and a page target's WebSocket address.
/// </summary>
internal static class DevToolsEndpoint
{
    internal const string ActivePortFileName = "DevToolsActivePort";

    /// <summary>
    /// Each attempt reads the port file and returns null until a usable port appears. PollAsync
    /// only returns non-null values, so taking Value cannot fail.
    /// </summary>
    internal static async Task<int> WaitForActivePortAsync(
        string profileDirectory, TimeSpan timeout, TimeSpan pollInterval, CancellationToken cancellationToken)
        => (await PollAsync<int?>(async () =>
        {
            try
            {
                // The first line is the port; the file can still be half written, so a bad line waits.
                var lines = await File.ReadAllLinesAsync(Path.Combine(profileDirectory, ActivePortFileName), cancellationToken)
                    .ConfigureAwait(false);
                // NumberStyles.None rejects signs, spaces and separators, and the range check
                // drops port 0 and anything above 65535.
                return lines.Length > 0 && int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                       && port is > 0 and <= 65535 ? port : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }, timeout, pollInterval, "The browser did not open its debugging port.", cancellationToken).ConfigureAwait(false)).Value;

    /// <summary>
    /// Fetches the target list from the port and returns the first "page" target that has an
    /// absolute WebSocket address.
    /// </summary>
    internal static Task<Uri> WaitForPageAsync(
        HttpClient http, int port, TimeSpan timeout, TimeSpan pollInterval, CancellationToken cancellationToken)
        => PollAsync<Uri>(async () =>
        {
            try
            {
                var list = await http.GetStringAsync($"http://127.0.0.1:{port}/json/list", cancellationToken)
                    .ConfigureAwait(false);
                using var targets = JsonDocument.Parse(list);
                foreach (var target in targets.RootElement.EnumerateArray())
                {
                    if (target.TryGetProperty("type", out var type) && type.GetString() == "page"
                        && target.TryGetProperty("webSocketDebuggerUrl", out var address)
                        && Uri.TryCreate(address.GetString(), UriKind.Absolute, out var uri))
                    {
                        return uri;
                    }
                }
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
                                           or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }, timeout, pollInterval, "The browser opened no page to debug.", cancellationToken);

    /// <summary>
    /// Runs the attempt first and checks the timeout only after a miss, so at least one attempt
    /// always runs. The total wait can exceed the timeout by up to one interval plus one attempt.
    /// </summary>
    private static async Task<T> PollAsync<T>(
        Func<Task<T>> attempt, TimeSpan timeout, TimeSpan pollInterval, string timeoutMessage, CancellationToken cancellationToken)
    {
        var started = Stopwatch.StartNew();
        while (true)
        {
            if (await attempt().ConfigureAwait(false) is { } found)
            {
                return found;
            }
            if (started.Elapsed >= timeout)
            {
                throw new TimeoutException(timeoutMessage);
            }
            // A cancelled token ends the delay with an OperationCanceledException instead of a
            // TimeoutException.
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
