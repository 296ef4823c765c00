/*
 * STAND-IN for the RustPlusApi.Fcm library's registration, with only the members this project
 * uses. It talks to the push service at its usual host (see stubs/StandInServer, which plays it):
 * a new device checks in, registers for a push token, and trades that token for an Expo token
 * through ExpoPushClient. Credentials are stored as JSON.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RustPlusApi.Fcm.Data;
using RustPlusApi.Fcm.Registration.Steps;

namespace RustPlusApi.Fcm.Registration;

public sealed class FcmRegistration
{
    internal const string PushService = "https://android.clients.google.com";
    private readonly HttpClient _httpClient;

    /// <param name="port">Kept for the library's signature; the stand-in opens no local port.</param>
    public FcmRegistration(HttpClient? httpClient, int port)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<Credentials> AcquireCredentialsAsync(CancellationToken cancellationToken = default)
    {
        var gcm = await AndroidFcmRegister.CheckInAsync(_httpClient, new GcmCredentials(), cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, PushService + "/c2dm/register3")
        {
            Content = JsonContent.Create(new { sender = "976529667804" })
        };
        request.Headers.TryAddWithoutValidation("Authorization", AndroidFcmRegister.Authorization(gcm));
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        gcm.Token = reply.RootElement.GetProperty("token").GetString();
        return new Credentials
        {
            Gcm = gcm,
            ExpoPushToken = await new ExpoPushClient(_httpClient).GetTokenAsync(gcm.Token!, cancellationToken)
        };
    }
}

public sealed class AndroidFcmRegister
{
    /// <summary>Checks a known device in again; the push service refuses ids it does not know.</summary>
    public async Task CheckInAsync(GcmCredentials gcm, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient();
        await CheckInAsync(client, gcm, cancellationToken);
    }

    internal static async Task<GcmCredentials> CheckInAsync(HttpClient client, GcmCredentials gcm, CancellationToken cancellationToken)
    {
        using var response = await client.PostAsJsonAsync(FcmRegistration.PushService + "/checkin",
            new { androidId = gcm.AndroidId, securityToken = gcm.SecurityToken }, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return new GcmCredentials
        {
            AndroidId = reply.RootElement.GetProperty("androidId").GetUInt64(),
            SecurityToken = reply.RootElement.GetProperty("securityToken").GetUInt64(),
            Token = gcm.Token
        };
    }

    internal static string Authorization(GcmCredentials gcm) => $"AidLogin {gcm.AndroidId}:{gcm.SecurityToken}";
}

public static class CredentialsStore
{
    public static string Serialize(Credentials credentials) => JsonSerializer.Serialize(credentials);

    /// <summary>Malformed JSON throws JsonException; JSON without a device throws InvalidDataException.</summary>
    public static Credentials Deserialize(string json)
        => JsonSerializer.Deserialize<Credentials>(json) is { Gcm.AndroidId: not 0, Gcm.SecurityToken: not 0 } credentials
            ? credentials
            : throw new InvalidDataException("The stored credentials hold no device.");
}
