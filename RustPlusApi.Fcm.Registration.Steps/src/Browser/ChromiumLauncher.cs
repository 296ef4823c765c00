/*
 * Starts a browser on a profile folder, waits for its DevTools endpoint, and returns a session
 * that owns both the process and a CDP WebSocket transport. One 45-second budget is shared by the
 * port wait and the page wait. Any failure before the session exists kills the process tree,
 * disposes the process and rethrows. Disposing the session closes the transport, gives the browser
 * ten seconds to exit, then kills what remains.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RustPlusApi.Fcm.Registration.Steps.Cdp;

namespace RustPlusApi.Fcm.Registration.Steps.Browser;

[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class ChromiumLauncher : IBrowserLauncher
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(10);

    public async Task<IBrowserSession> LaunchAsync(
        BrowserInfo browser,
        string profileDirectory,
        CancellationToken cancellationToken)
    {
        var process = Process.Start(BrowserLaunchArguments.BuildStartInfo(browser, profileDirectory))
            ?? throw new InvalidOperationException("the process did not start");
        var started = Stopwatch.StartNew();
        try
        {
            // Drains stdout and stderr asynchronously; these calls throw unless the start info
            // redirects both streams.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Each wait gets only what is left of StartTimeout: if the port takes 30 seconds, the
            // page wait gets 15.
            var port = await DevToolsEndpoint
                .WaitForActivePortAsync(profileDirectory, Remaining(started), PollInterval, cancellationToken)
                .ConfigureAwait(false);
            // With the proxy off, requests go straight to the local DevTools port.
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = StartTimeout };
            var debuggerUrl = await DevToolsEndpoint
                .WaitForPageAsync(http, port, Remaining(started), PollInterval, cancellationToken)
                .ConfigureAwait(false);
            var transport = await WebSocketCdpTransport.ConnectAsync(debuggerUrl, cancellationToken).ConfigureAwait(false);
            return new Session(process, transport);
        }
        catch
        {
            Kill(process);
            process.Dispose();
            throw;
        }
    }

    private static TimeSpan Remaining(Stopwatch started)
    {
        // Clamped to zero once the 45 seconds are spent, never negative.
        var remaining = StartTimeout - started.Elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    // The process may already be gone (a crash), and on some platforms enumerating
    // its children can itself fail.
    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException or AggregateException)
        {
        }
    }

    private sealed class Session : IBrowserSession
    {
        private readonly Process process;
        public Session(Process process, ICdpTransport transport)
        {
            this.process = process;
            this.Transport = transport;
        }

        public ICdpTransport Transport { get; }

        public async ValueTask DisposeAsync()
        {
            try
            {
                try
                {
                    await this.Transport.DisposeAsync().ConfigureAwait(false);
                }
                finally
                {
                    // Runs even if transport disposal throws; a false result means the browser was
                    // still running after ExitTimeout.
                    if (!await this.WaitForExitAsync().ConfigureAwait(false))
                    {
                        Kill(this.process);
                    }
                }
            }
            finally
            {
                // Outer finally disposes the process even when the transport or the kill throws.
                this.process.Dispose();
            }
        }

        /// <summary>
        /// WaitForExit blocks, so it runs on the thread pool; the timeout is 10000 milliseconds.
        /// </summary>
        private Task<bool> WaitForExitAsync() =>
            Task.Run(() => this.process.WaitForExit((int)ExitTimeout.TotalMilliseconds));
    }
}
