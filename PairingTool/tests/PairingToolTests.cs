/*
 * End-to-end tests for the pairing tool. Each test starts PairingTool.dll as a child dotnet
 * process with a temporary config file, reads its standard output line by line and its standard
 * error whole, and checks the exit code. Rust+ pushes are injected through an admin HTTP service
 * whose address comes from an environment variable. Some tests instead call RemotePairing, Program
 * and CredentialsStore helpers directly, against the same admin service.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using RustPlusApi.Fcm.Data;
using RustPlusApi.Fcm.Registration;
using RustPlusApi.Fcm.Registration.Steps;
using Xunit;

public class PairingToolTests
{
    /// <summary>
    /// Every config or owner problem below ends in this same message, so the tests cannot tell
    /// which check failed.
    /// </summary>
    private const string Failure = "Device pairing stopped before a verified Rust+ notification was received.";
    /// <summary>
    /// A missing environment variable makes the Uri constructor throw, which fails the class's
    /// static initialization.
    /// </summary>
    private static readonly HttpClient Admin = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("STANDIN_ADMIN")!) };

    [Fact]
    public async Task Print_cache_exits_zero_and_prints_nothing_where_the_cache_is_windows_only()
    {
        using var tool = Tool.Start("--config-path", Config("RUST_PLUS_PLAYER_ID=42"), "--player-id", "42", "--print-cache");

        Assert.Equal(0, await tool.ExitAsync());
        // Null is the end-of-output marker, so this asserts that the tool printed no line at all.
        Assert.Null(await tool.LineAsync());
    }

    [Fact]
    public async Task Bootstrap_prepares_a_receiver_and_reports_the_paired_device()
    {
        var server = Guid.NewGuid();
        // The owner id equals the player id, and the token is single-quoted and contains '=', so
        // the tool must strip the quotes and split only at the first '='.
        using var tool = Tool.Start("--credentials-only", "--server-id", server.ToString(), "--config-path",
            Config("BRIDATOR_OWNER_STEAM_ID=76561198000000001", "RUST_PLUS_PLAYER_ID=76561198000000001", "RUST_PLUS_AUTH_TOKEN='secret=1'"));

        Assert.Equal("PREPARE_RECEIVER", await tool.LineAsync());
        Assert.Equal("READY_TO_PAIR", await tool.LineAsync());
        // A push from another player is not reported.
        await PushAsync(new { id = server, playerId = "76561198000000002", type = "entity", entityId = "7", entityType = "1" });
        // This push, with entity id 0, is not reported either, so the tool waits for the third.
        await PushAsync(new { id = server, playerId = "76561198000000001", type = "entity", entityId = "0", entityType = "2" });
        await PushAsync(new { id = server, playerId = "76561198000000001", type = "entity", entityId = "42", entityType = "3" });

        // Only the third push's entity id, 42, is reported.
        Assert.Equal("ENTITY_PAIRED 42", await tool.LineAsync());
        Assert.Equal(0, await tool.ExitAsync());
    }

    [Theory]
    [InlineData]
    [InlineData("--phase", "receiver")]
    public async Task Main_flow_reads_the_config_file_registers_and_reports_the_paired_device(params string[] phase)
    {
        var server = Guid.NewGuid();
        // The config uses spaces around '=' and a double-quoted token, which the tool must trim.
        using var tool = Tool.Start([.. phase, "--config-path", Config("RUST_PLUS_PLAYER_ID = 5", "RUST_PLUS_AUTH_TOKEN = \"token\""), "--player-id", "5", "--server-id", server.ToString()]);

        Assert.Equal("READY_TO_PAIR", await tool.LineAsync());
        // This flow prints READY_TO_PAIR twice before it accepts pushes.
        Assert.Equal("READY_TO_PAIR", await tool.LineAsync());
        // A push for a different server id is passed over.
        await PushAsync(new { id = Guid.NewGuid(), playerId = "5", type = "entity", entityId = "8", entityType = "1" });
        await PushAsync(new { id = server, playerId = "5", type = "entity", entityId = "9", entityType = "2" });

        Assert.Equal("ENTITY_PAIRED 9", await tool.LineAsync());
        Assert.Equal(0, await tool.ExitAsync());
    }

    [Theory]
    [InlineData("RUST_PLUS_PLAYER_ID=6", "RUST_PLUS_AUTH_TOKEN=token")]
    [InlineData("RUST_PLUS_PLAYER_ID=5")]
    [InlineData("RUST_PLUS_PLAYER_ID=5", "RUST_PLUS_AUTH_TOKEN=\"\"")]
    public async Task A_config_without_an_owner_binding_for_the_player_ends_in_the_generic_error(params string[] lines)
    {
        using var tool = Tool.Start("--config-path", Config(lines), "--player-id", "5", "--server-id", Guid.NewGuid().ToString());

        Assert.Equal(1, await tool.ExitAsync());
        Assert.Equal(Failure, (await tool.ErrorAsync()).Trim());
    }

    [Fact]
    public async Task Bootstrap_refuses_an_owner_that_differs_from_the_player()
    {
        using var tool = Tool.Start("--credentials-only", "--server-id", Guid.NewGuid().ToString(), "--config-path",
            Config("BRIDATOR_OWNER_STEAM_ID=5", "RUST_PLUS_PLAYER_ID=6", "RUST_PLUS_AUTH_TOKEN=token"));

        Assert.Equal(1, await tool.ExitAsync());
        // The refusal comes before any output line.
        Assert.Null(await tool.LineAsync());
        Assert.Equal(Failure, (await tool.ErrorAsync()).Trim());
    }

    [Theory]
    [InlineData("Unknown option.", "--verbose")]
    [InlineData("Unknown phase.", "--phase", "later")]
    public async Task An_unknown_option_or_phase_fails_with_its_message(string message, params string[] args)
    {
        using var tool = Tool.Start(args);

        // Only a non-zero code is required here, and the message only has to appear somewhere in
        // standard error.
        Assert.NotEqual(0, await tool.ExitAsync());
        Assert.Contains(message, await tool.ErrorAsync());
    }

    [Fact]
    public async Task ClaimAsync_claims_a_launch_once()
    {
        var server = Guid.NewGuid();
        // The admin service creates a pairing for a device server and returns its launch value and
        // code.
        var created = await (await Admin.PostAsJsonAsync("/admin/pairings", new { deviceServer = server })).Content.ReadFromJsonAsync<JsonElement>();
        var launch = created.GetProperty("launch").GetString();

        var pairing = await RemotePairing.ClaimAsync(launch, CancellationToken.None);

        Assert.Equal(new RemotePairing.ClaimedPairing(created.GetProperty("code").GetString(), server), pairing);
        Assert.True(RemotePairing.ValidCode(pairing.Code));
        // A second claim of the same launch fails with HttpRequestException, so a launch can be
        // claimed once.
        await Assert.ThrowsAsync<HttpRequestException>(() => RemotePairing.ClaimAsync(launch, CancellationToken.None));
    }

    [Fact]
    public async Task WaitForMatchingPairingAsync_skips_other_players_and_servers_and_returns_the_server()
    {
        var server = Guid.NewGuid();
        // Real receiver credentials are acquired and their push token registered under auth token
        // "token", so admin pushes reach this listener.
        var credentials = await new FcmRegistration(null, 3000).AcquireCredentialsAsync();
        await new RustCompanionClient(null).RegisterAsync("token", credentials.ExpoPushToken, "Bridator", CancellationToken.None);
        var ready = new TaskCompletionSource();

        // The ready callback runs once the wait is listening. Pushes are sent only after that, and
        // the 30-second token stops a wait that never matches.
        var waiting = RemotePairing.WaitForMatchingPairingAsync(credentials, 5, server, ready.SetResult, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // This push has the right server but player 6, and the next has player 5 but another
        // server; both are skipped.
        await PushAsync(new { id = server, playerId = "6", playerToken = "1", type = "server", ip = "10.0.0.1", port = "1", name = "Other player" });
        await PushAsync(new { id = Guid.NewGuid(), playerId = "5", playerToken = "2", type = "server", ip = "10.0.0.2", port = "2", name = "Other server" });
        // The matching push carries a negative player token, a host name and port 28082, all of
        // which must come back parsed.
        await PushAsync(new { id = server, playerId = "5", playerToken = "-3", type = "server", ip = "play.example.com", port = "28082", name = "Mine" });
        var pairing = await waiting;

        Assert.Equal((5UL, -3, server, "play.example.com", "Mine", 28082), (pairing.PlayerId, pairing.PlayerToken, pairing.ServerId, pairing.Ip, pairing.Name, pairing.Port));
    }

    [Fact]
    public void Config_values_split_at_the_first_equals_and_bind_only_the_matching_player()
    {
        // The token line holds a quoted value with '=' in it, and a second token line follows.
        string[] lines = ["RUST_PLUS_PLAYER_ID=42", "RUST_PLUS_AUTH_TOKEN = \"a=b\"", "RUST_PLUS_AUTH_TOKEN=second"];

        // The value is split at the first '=', and the quotes and spaces are trimmed. The first
        // token line wins.
        Assert.Equal("a=b", Program.OwnerAuthToken(lines, 42));
        // No token is returned for a player id that is not the one in the file.
        Assert.Null(Program.OwnerAuthToken(lines, 4));
        // A key prefix does not match a longer key.
        Assert.Null(Program.ConfigValue(lines, "RUST_PLUS"));
    }

    [Fact]
    public void Cached_credentials_that_are_not_valid_json_fall_back_to_fresh_ones()
    {
        var credentials = new Credentials { Gcm = new GcmCredentials { AndroidId = 1, SecurityToken = 2 }, ExpoPushToken = "ExponentPushToken[x]" };

        // Unparsable or empty cached JSON gives null rather than throwing.
        Assert.Null(Program.DeserializeCachedCredentials(new ReceiverSession(1, "token", "{not json")));
        Assert.Null(Program.DeserializeCachedCredentials(new ReceiverSession(1, "token", "")));
        // Credentials serialized by CredentialsStore parse back with their push token.
        Assert.Equal("ExponentPushToken[x]", Program.DeserializeCachedCredentials(new ReceiverSession(1, "token", CredentialsStore.Serialize(credentials))).ExpoPushToken);
    }

    /// <summary>
    /// Writes each line to a new temporary file and returns its path. The files are not deleted.
    /// </summary>
    private static string Config(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        return path;
    }

    private static async Task PushAsync(object body)
    {
        using var reply = await Admin.PostAsJsonAsync("/admin/push", body);
        // Throws on any non-success reply, so a push the admin service rejects fails the test.
        reply.EnsureSuccessStatusCode();
    }

    private sealed class Tool : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Holds standard output lines. The reader task adds null at end of stream, so a waiting
        /// LineAsync returns null instead of timing out.
        /// </summary>
        private readonly Channel<string?> _lines = Channel.CreateUnbounded<string?>();
        private readonly Task<string> _error;

        private Tool(Process process)
        {
            _process = process;
            // Standard error is read to the end while standard output is read line by line, so
            // both pipes keep being drained.
            _error = process.StandardError.ReadToEndAsync();
            _ = Task.Run(async () =>
            {
                while (await process.StandardOutput.ReadLineAsync() is { } line) _lines.Writer.TryWrite(line);
                _lines.Writer.TryWrite(null);
            });
        }

        public static Tool Start(params string[] args)
        {
            // Runs the tool's DLL from the test output folder through dotnet. ArgumentList passes
            // each argument as-is, with no quoting.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PairingTool.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            return new Tool(Process.Start(start)!);
        }

        /// <summary>
        /// Throws TimeoutException if no line comes within 60 seconds.
        /// </summary>
        public async Task<string?> LineAsync() => await _lines.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(60));

        public Task<string> ErrorAsync() => _error.WaitAsync(TimeSpan.FromSeconds(60));

        public async Task<int> ExitAsync()
        {
            // ExitCode is read only after the process has exited within 60 seconds.
            await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kills a tool still running when the test ends, for example after a failed assertion.
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
