/*
 * Carries Chrome DevTools Protocol messages as WebSocket text messages. One message is sent at a
 * time; a received message is joined from all its frames. ReceiveAsync returns null once the
 * browser closed the connection. The connection goes straight to the local DevTools port, never
 * through a proxy.
 */
using System.Net.WebSockets;
using System.Text;

namespace RustPlusApi.Fcm.Registration.Steps.Cdp;

internal interface ICdpTransport : IAsyncDisposable
{
    Task SendAsync(string message, CancellationToken cancellationToken);

    Task<string?> ReceiveAsync(CancellationToken cancellationToken);
}

internal sealed class WebSocketCdpTransport : ICdpTransport
{
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);
    private readonly ClientWebSocket socket;
    /// <summary>
    /// Sends are serialized because ClientWebSocket allows only one send in flight, while
    /// CdpSession may send from several callers at once.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);

    private WebSocketCdpTransport(ClientWebSocket socket) => this.socket = socket;

    internal static async Task<WebSocketCdpTransport> ConnectAsync(Uri debuggerUrl, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        socket.Options.Proxy = null;
        try
        {
            await socket.ConnectAsync(debuggerUrl, cancellationToken).ConfigureAwait(false);
            return new WebSocketCdpTransport(socket);
        }
        catch
        {
            // A failed or cancelled connect disposes the socket before rethrowing, since no
            // transport exists yet to own it.
            socket.Dispose();
            throw;
        }
    }

    public async Task SendAsync(string message, CancellationToken cancellationToken)
    {
        await sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            sending.Release();
        }
    }

    public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        // Each call gets its own 16 KiB buffer and stream. Reads are appended until EndOfMessage,
        // so a 40 KiB message needs at least three reads.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                // CdpSession's receive loop takes this null as the end of the connection and fails
                // every command still waiting.
                return null;
            }
            message.Write(buffer, 0, received.Count);
            if (received.EndOfMessage)
            {
                // The bytes are decoded only once the message is whole, so a multibyte character
                // split across frames stays intact. Bounding the decode by Length skips the
                // buffer's unused capacity.
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Sending the close frame is capped at two seconds, so a browser that never responds
        // cannot hold up disposal. Its errors and the timeout are swallowed because the socket is
        // disposed either way.
        using var timeout = new CancellationTokenSource(CloseTimeout);
        try
        {
            // Only an open socket sends a close frame; in any other state disposal goes straight
            // on.
            if (socket.State == WebSocketState.Open)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        socket.Dispose();
        sending.Dispose();
    }
}
