/*
 * Claims a pairing code from a fixed web site by posting a launch value, and rejects any reply
 * whose code is not 43 URL-safe characters. It also checks auth tokens and normalizes game host
 * names. The two wait methods each build a push listener from the given credentials, check in,
 * connect, call ready, then wait for a notification for the given player. Each wait ends on the
 * first match, on an error or disconnect, or on cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using RustPlusApi.Fcm;
using RustPlusApi.Fcm.Data;
using RustPlusApi.Fcm.Registration;
using RustPlusApi.Fcm.Registration.Steps;

public static class RemotePairing
{
    public static readonly Uri Site = new("https://pairing.example/");


    /// <summary>
    /// Accepts exactly 43 letters, digits, '-' or '_'; a null code throws instead of returning
    /// false.
    /// </summary>
    public static bool ValidCode(string code)
    {
        return code.Length==43&&code.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'_');
    }

    public static async Task<ClaimedPairing>ClaimAsync(string launch,CancellationToken cancellationToken)
    {
        // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and throws
        // there.
        using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=Site};
        // GetLeftPart(Authority) keeps only the scheme and host, with no path or trailing slash.
        client.DefaultRequestHeaders.Add("Origin",Site.GetLeftPart(UriPartial.Authority));
        using var reply=await client.PostAsJsonAsync("/api/rust-plus/pairing/claim?device=1",new{launch},cancellationToken);
        reply.EnsureSuccessStatusCode();
        var pairing=await reply.Content.ReadFromJsonAsync<ClaimedPairing>(cancellationToken);
        // A JSON null body or a badly formed code ends the claim with InvalidDataException.
        if(pairing==null||!ValidCode(pairing.Code))
        {
            throw new InvalidDataException("Missing pairing code");
        }

        return pairing;
    }

    internal static bool IsAuthToken(string token)
    {
        // Accepts 1 to 4096 characters with no control characters and no single quote; null fails
        // the pattern.
        return token is {Length:>0 and<=4096}&&!token.Any(char.IsControl)&&!token.Contains('\'');
    }

    internal static async Task<ServerPairing>WaitForMatchingPairingAsync(Credentials credentials,ulong player,Guid?expectedServer,Action ready,CancellationToken cancellationToken)
    {
        using var listener=new RustPlusFcm(credentials);
        // Continuations run asynchronously, so the awaiting caller does not resume inline inside
        // the listener's event handler.
        var paired=new TaskCompletionSource<ServerPairing>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.OnServerPairing+=(_,notification)=>
        {
            // Skips other players, an empty server id, and, when expectedServer is set, any other
            // server.
            if(notification.PlayerId!=player||notification.ServerId==Guid.Empty||expectedServer is Guid expected&&notification.ServerId!=expected)
            {
                return;
            }

            // Missing server data gives an empty Ip, a null Name and Port 0.
            var server=notification.Data;
            paired.TrySetResult(new ServerPairing
            {
                PlayerId=notification.PlayerId,
                PlayerToken=notification.PlayerToken,
                ServerId=notification.ServerId,
                Ip=server?.Ip??string.Empty,
                Name=server?.Name,
                Port=server?.Port??0
            });
        };
        listener.ErrorOccurred+=(_,error)=>paired.TrySetException(error);
        listener.Disconnected+=(_,_)=>paired.TrySetException(new IOException("Rust+ push disconnected"));
        // ready runs only after check-in and connect succeed; cancellation ends the wait, and the
        // listener is disposed on every exit.
        await new AndroidFcmRegister().CheckInAsync(credentials.Gcm,cancellationToken);
        await listener.ConnectAsync(cancellationToken);
        ready();
        return await paired.Task.WaitAsync(cancellationToken);
    }

    internal static string?NormalizeGameHost(string?value)
    {
        // " Play.Example.com. " trims to "Play.Example.com", which returns as "play.example.com".
        var host=value?.Trim().TrimEnd('.');
        if(string.IsNullOrEmpty(host)||host.Length>253)
        {
            return null;
        }

        // IP literals come back in canonical form, for example "::0001" becomes "::1".
        if(IPAddress.TryParse(host,out var address))
        {
            return address.ToString();
        }

        // Requires a dot, so "localhost" is rejected, and underscores are rejected too.
        return host.Contains('.')&&Uri.CheckHostName(host)==UriHostNameType.Dns&&host.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.')
            ? host.ToLowerInvariant()
            : null;
    }

    internal static async Task<uint>WaitForDeviceAsync(Credentials credentials,ulong player,Guid server,Action ready,CancellationToken cancellationToken)
    {
        using var listener=new RustPlusFcm(credentials);
        var paired=new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
        // One handler serves all three device kinds. Data is the device id, which is kept only in
        // the range 1 to uint.MaxValue, so the cast below cannot overflow.
        void Observe(object?_,Notification<ulong?>notification)
        {
            if(notification.ServerId==server&&notification.PlayerId==player&&notification.Data is>0UL and<=uint.MaxValue)
            {
                paired.TrySetResult((uint)notification.Data.Value);
            }
        }

        listener.OnSmartSwitchPairing+=Observe;
        listener.OnSmartAlarmPairing+=Observe;
        listener.OnStorageMonitorPairing+=Observe;
        listener.ErrorOccurred+=(_,error)=>paired.TrySetException(error);
        listener.Disconnected+=(_,_)=>paired.TrySetException(new IOException("Rust+ push disconnected"));
        await new AndroidFcmRegister().CheckInAsync(credentials.Gcm,cancellationToken);
        await listener.ConnectAsync(cancellationToken);
        ready();
        return await paired.Task.WaitAsync(cancellationToken);
    }


    sealed record BridatorIdentity(string SteamId,Guid? DeviceServer);

    public sealed record ClaimedPairing(string Code,Guid? DeviceServer);
}

/// <summary>
/// With no explicit values, Verify is 0 and Save is 4.
/// </summary>
public enum PairingStage
{
    Verify,Steam,Prepare,WaitForGame,Save
}
