/*
 * Pairs a smart device by command-line protocol: it parses options, then either prints a cached
 * receiver blob, runs a standalone bootstrap, or runs the main flow. The main flow reads an owner
 * auth token from a KEY=value config file, reuses or acquires push credentials, registers the push
 * endpoint, caches the session and waits for a pairing notification. Progress goes to stdout as
 * the READY_TO_PAIR, PREPARE_RECEIVER and ENTITY_PAIRED lines. Any failure inside the flows prints
 * one generic stderr line and returns 1. ReceiverSession keeps a per-user encrypted cache on
 * Windows.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RustPlusApi.Fcm.Data;
using RustPlusApi.Fcm.Registration;
using RustPlusApi.Fcm.Registration.Steps;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        string configPath = null;
        string phase = null;
        string envPath = null;
        ulong player = 0;
        string serverId = null;
        bool credentialsOnly = false;
        bool printCache = false;
        for (int index = 0; index < args.Length; index++)
        {
            // The two flags take no value; every other option consumes the next argument, or gets
            // null when it is last, e.g. "--player-id 42 --print-cache" reads 42 and then moves on
            // to the flag.
            string arg = args[index]; string value = arg is "--credentials-only" or "--print-cache" || index + 1 >= args.Length ? null : args[++index];
            // These throws run before any try block, so a bad option or an unparsable --player-id
            // escapes Main instead of returning 1; --output and --env-path both set the same
            // variable.
            switch (arg) { case "--config-path": configPath = value; break; case "--server-id": serverId = value; break; case "--player-id": player = ulong.Parse(value, CultureInfo.InvariantCulture); break; case "--credentials-only": credentialsOnly = true; break; case "--print-cache": printCache = true; break; case "--phase": phase = value switch { "sign-in" => "Steam sign-in", "receiver" => "Rust+ receiver", "save" => "Bridator code verification", _ => throw new NotSupportedException("Unknown phase.") }; break; case "--output": case "--env-path": envPath = value; break; default: throw new NotSupportedException("Unknown option."); }
        }
        // Needs --config-path, since GetFullPath rejects null; returns 0 whether or not a cached
        // entry for this player exists.
        if (printCache) { if (ReceiverSession.Read(Path.GetFullPath(configPath), player)?.Receiver is { } receiver) Console.WriteLine(receiver); return 0; }
        // Bootstrap reads the owner id from the config file, so --player-id has no effect on this
        // path.
        if (credentialsOnly) return await Bootstrap(configPath, serverId);
        // Printed and flushed before any network work so the calling tool can react at once.
        Console.WriteLine("READY_TO_PAIR");
        Console.Out.Flush();
        string authToken = null, expectedPush = null;
        using CancellationTokenSource deadline = new(TimeSpan.FromMinutes(10));
        // Setting Cancel keeps the process alive; cancelling the token makes the pending awaits
        // throw, which the catch below turns into exit code 1.
        Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; deadline.Cancel(); };
        FcmRegistration registration = new(null, 3000);
        RustCompanionClient companion = new(null);
        async Task<Credentials> KnownOrFreshCredentials(Credentials known)
        {
            phase = "device registration";
            Credentials credentials = known ?? await registration.AcquireCredentialsAsync(deadline.Token);
            phase = "Rust+ push registration";
            string push = credentials.ExpoPushToken ?? throw new InvalidOperationException("Missing push endpoint");
            await companion.RegisterAsync(authToken, push, "Bridator", deadline.Token);
            new ReceiverSession(player, authToken, CredentialsStore.Serialize(credentials)).Save(Path.GetFullPath(configPath));
            return credentials;
        }
        try
        {
            // The cache is consulted only without --phase and with a server id; otherwise fresh
            // credentials are always acquired.
            ReceiverSession cached = phase is null && serverId is not null ? ReceiverSession.Read(Path.GetFullPath(configPath), player) : null;
            // A missing or unreadable cache gives null, which falls back to acquiring new
            // credentials.
            Credentials cachedCredentials = DeserializeCachedCredentials(cached);
            // Token must be non-empty, at most 4096 characters and free of control characters;
            // OwnerAuthToken already returns null when the file's player id differs.
            string[] lines = await File.ReadAllLinesAsync(Path.GetFullPath(configPath), deadline.Token); authToken = OwnerAuthToken(lines, player); if (string.IsNullOrEmpty(authToken) || authToken.Length > 4096 || authToken.Any(char.IsControl)) throw new InvalidDataException("An active owner binding is required");
            Credentials credentials = await KnownOrFreshCredentials(cachedCredentials);
            expectedPush = credentials.ExpoPushToken ?? throw new InvalidOperationException("Missing push endpoint");
            // A missing or malformed server id makes Guid.Parse throw here, ending in exit code 1.
            uint entityId = await RemotePairing.WaitForDeviceAsync(credentials, player, Guid.Parse(serverId), () => Console.WriteLine("READY_TO_PAIR"), deadline.Token);
            Console.WriteLine($"ENTITY_PAIRED {entityId}");
            return 0;
        }
        catch
        {
            // Every failure, including a timeout or Ctrl+C, collapses into this single message.
            Console.Error.WriteLine("Device pairing stopped before a verified Rust+ notification was received.");
            return 1;
        }
    }

    /// <summary>
    /// Compares the invariant text of player, e.g. 42 must match RUST_PLUS_PLAYER_ID=42 exactly; a
    /// missing key yields null.
    /// </summary>
    internal static string OwnerAuthToken(string[] env, ulong player)
    {
        if (ConfigValue(env, "RUST_PLUS_PLAYER_ID") != player.ToString(CultureInfo.InvariantCulture)) return null;
        return ConfigValue(env, "RUST_PLUS_AUTH_TOKEN");
    }

    internal static Credentials DeserializeCachedCredentials(ReceiverSession cache)
    {
        // Only JSON and data-format errors are swallowed; other exceptions reach the caller's
        // catch.
        if (cache is null || string.IsNullOrEmpty(cache.Receiver)) return null;
        try { return CredentialsStore.Deserialize(cache.Receiver); }
        catch (System.Text.Json.JsonException) { return null; }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Falls back to "receiver" for any label not listed, including null.
    /// </summary>
    internal static string PhaseCode(string phase) => phase switch
    {
        "Steam sign-in" => "sign-in",
        "saving Bridator configuration" or "Bridator code verification" => "save",
        _ => "receiver"
    };

    /// <summary>
    /// Splits at the first '=' only and strips surrounding quotes, e.g. KEY = "a=b" yields a=b; the
    /// first matching line wins.
    /// </summary>
    internal static string ConfigValue(string[] lines, string key) =>
        lines.FirstOrDefault(line => line.Split('=', 2)[0].Trim() == key)?.Split('=', 2)[1].Trim().Trim('\'', '"');

    /// <summary>
    /// Uses a three-minute deadline, always acquires fresh credentials and neither reads nor writes
    /// the cache.
    /// </summary>
    internal static async Task<int> Bootstrap(string configPath, string serverId)
    {
        using CancellationTokenSource deadline = new(TimeSpan.FromMinutes(3));
        try
        {
            string[] lines = await File.ReadAllLinesAsync(Path.GetFullPath(configPath), deadline.Token);
            string auth = ConfigValue(lines, "RUST_PLUS_AUTH_TOKEN");
            // Requires a valid server GUID and an owner id equal to RUST_PLUS_PLAYER_ID; TryParse
            // on a missing value simply fails the check.
            if (!Guid.TryParse(serverId, out Guid server) || !ulong.TryParse(ConfigValue(lines, "BRIDATOR_OWNER_STEAM_ID"), out ulong player) || ConfigValue(lines, "RUST_PLUS_PLAYER_ID") != player.ToString(CultureInfo.InvariantCulture) || auth is null || auth.Length == 0 || auth.Length > 4096 || auth.Any(char.IsControl))
                throw new InvalidDataException("An active owner binding is required");
            Console.WriteLine("PREPARE_RECEIVER");
            Credentials push = await new FcmRegistration(null, 3000).AcquireCredentialsAsync(deadline.Token);
            string endpoint = push.ExpoPushToken ?? throw new InvalidOperationException("Missing push endpoint");
            await new RustCompanionClient(null).RegisterAsync(auth, endpoint, "Bridator-Device", deadline.Token);
            uint entityId = await RemotePairing.WaitForDeviceAsync(push, player, server, () => Console.WriteLine("READY_TO_PAIR"), deadline.Token);
            Console.WriteLine($"ENTITY_PAIRED {entityId}");
            return 0;
        }
        catch
        {
            Console.Error.WriteLine("Device pairing stopped before a verified Rust+ notification was received.");
            return 1;
        }
    }
}
/// <summary>
/// The whole record, auth token included, is serialized to JSON and encrypted for the current user;
/// the file name is a SHA-256 hash of the upper-cased path, so paths differing only in case share
/// one file.
/// </summary>
internal sealed record ReceiverSession(ulong Player, string AuthToken, string Receiver)
{
    // Same-user local cache only.
    private static string PathFor(string configPath) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bridator", "Pairing", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(configPath.ToUpperInvariant()))) + ".bin");
    /// <summary>
    /// Returns null off Windows, for files over 32,768 bytes (checked before decrypting), for
    /// another player's entry or on I/O, access, crypto or JSON errors.
    /// </summary>
    public static ReceiverSession Read(string configPath, ulong player)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            string path = PathFor(configPath); if (!File.Exists(path) || new FileInfo(path).Length > 32_768) return null;
            ReceiverSession session = System.Text.Json.JsonSerializer.Deserialize<ReceiverSession>(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); return session is not null && session.Player == player ? session : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException) { return null; }
    }
    /// <summary>
    /// Writing to a uniquely named temp file and then moving it over the target means readers see
    /// either the old file or the complete new one.
    /// </summary>
    public void Save(string configPath)
    {
        if (!OperatingSystem.IsWindows()) return;
        string path = PathFor(configPath), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temporary, protectedBytes); File.Move(temporary, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
/// <summary>
/// Immutable binding record whose game port defaults to null when omitted.
/// </summary>
internal sealed record ExtraBinding(string serverId, string playerId, string playerToken, string token, int[] deviceIds, string address, string name, int? gamePort = null);
/// <summary>
/// Carries only a message, with no inner exception.
/// </summary>
public sealed class PairingException : Exception
{
    public PairingException(string message) : base(message) { }
}
