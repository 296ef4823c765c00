/*
 * One Chrome DevTools Protocol conversation over a transport. SendAsync numbers each command and
 * waits for the reply with the same id; an error reply throws CdpException. Messages without an id
 * are events, handed to EventReceived on the receive loop. Closed completes when the transport
 * ends, and every command still waiting then fails with IOException. Disposing stops the receive
 * loop but leaves the transport to its owner.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace RustPlusApi.Fcm.Registration.Steps.Cdp;

internal sealed class CdpException : Exception
{
    public CdpException(string message) : base(message)
    {
    }
}

internal sealed class CdpSession : IAsyncDisposable
{
    private readonly ICdpTransport transport;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private readonly CancellationTokenSource stop = new();
    private volatile bool closed;
    private int lastId;

    public CdpSession(ICdpTransport transport)
    {
        this.transport = transport;
        Closed = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>Method name and params of each event the browser sends.</summary>
    public event Action<string, JsonElement>? EventReceived;

    public Task Closed { get; }

    public async Task<JsonElement> SendAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var id = Interlocked.Increment(ref lastId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        try
        {
            // Checked after registering, so a reply slot added while the loop ends is never left waiting.
            if (closed)
            {
                throw ConnectionClosed(null);
            }
            var message = JsonSerializer.Serialize(new { id, method, @params = parameters ?? new { } });
            await transport.SendAsync(message, cancellationToken).ConfigureAwait(false);
            return await reply.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            pending.TryRemove(id, out _);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        Exception? failure = null;
        try
        {
            while (await transport.ReceiveAsync(stop.Token).ConfigureAwait(false) is { } message)
            {
                using var document = JsonDocument.Parse(message);
                var root = document.RootElement;
                if (root.TryGetProperty("id", out var id))
                {
                    if (pending.TryGetValue(id.GetInt32(), out var reply))
                    {
                        if (root.TryGetProperty("error", out var error))
                        {
                            reply.TrySetException(new CdpException(
                                error.TryGetProperty("message", out var text) ? text.GetString() ?? "" : error.GetRawText()));
                        }
                        else
                        {
                            reply.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
                        }
                    }
                }
                else if (root.TryGetProperty("method", out var method))
                {
                    EventReceived?.Invoke(method.GetString() ?? "", root.TryGetProperty("params", out var values) ? values.Clone() : default);
                }
            }
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        closed = true;
        foreach (var reply in pending.Values)
        {
            reply.TrySetException(ConnectionClosed(failure));
        }
    }

    private static IOException ConnectionClosed(Exception? inner)
        => new("The browser closed the debugging connection.", inner);

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        await Closed.ConfigureAwait(false);
        stop.Dispose();
    }
}
