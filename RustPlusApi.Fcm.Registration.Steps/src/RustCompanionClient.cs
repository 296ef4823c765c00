/*
 * Registers an Expo push token with the companion server for a player signed in through Steam.
 * RegisterAsync posts the Steam auth token, device id and push token as JSON, and throws
 * HttpRequestException on a non-success status.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RustPlusApi.Fcm.Registration.Steps;

public sealed class RustCompanionClient
{
    private readonly HttpClient _httpClient;

    public RustCompanionClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task RegisterAsync(
        string steamAuthToken,
        string expoPushToken,
        string deviceId = "RustPlusApi",
        CancellationToken cancellationToken = default)
    {
        // Default serializer options keep these names as written, so the server receives the
        // PascalCase keys AuthToken, DeviceId, PushKind and PushToken.
        var requestBody = JsonSerializer.Serialize(new
        {
            AuthToken = steamAuthToken,
            DeviceId = deviceId,
            PushKind = 3,
            PushToken = expoPushToken
        });

        using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
        using var httpResponse = await _httpClient
            .PostAsync(new Uri("https://companion-rust.facepunch.com/api/push/register"), content, cancellationToken)
            .ConfigureAwait(false);

        httpResponse.EnsureSuccessStatusCode();
    }
}
