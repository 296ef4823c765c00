/*
 * Exchanges a device's FCM token for an Expo push token. GetTokenAsync posts the FCM token and app
 * details as JSON to the Expo token endpoint, throws on any non-success status, and returns the
 * data.expoPushToken field of the reply.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RustPlusApi.Fcm.Registration.Steps;

public sealed class ExpoPushClient
{
    private readonly HttpClient _httpClient;

    public ExpoPushClient(HttpClient? httpClient = null)
    {
        // With no client passed, this instance creates one and keeps it for its whole life.
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<string> GetTokenAsync(string fcmToken, CancellationToken cancellationToken = default)
    {
        var requestBody = JsonSerializer.Serialize(new
        {
            type = "fcm",
            deviceId = Guid.NewGuid().ToString(),
            development = false,
            appId = "com.facepunch.rust.companion",
            deviceToken = fcmToken,
            projectId = "EXPO_PROJECT_ID"
        });

        using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
        using var httpResponse = await _httpClient
            .PostAsync(new Uri("https://exp.host/--/api/v2/push/getExpoPushToken"), content, cancellationToken)
            .ConfigureAwait(false);

        httpResponse.EnsureSuccessStatusCode();

        var responseJson = await httpResponse.Content
            .ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);

        using var doc = JsonDocument.Parse(responseJson);
        // A missing data or expoPushToken property throws KeyNotFoundException. The null check
        // only covers a JSON null value.
        return doc.RootElement.GetProperty("data").GetProperty("expoPushToken").GetString()
               ?? throw new InvalidOperationException("Expo response did not contain a push token.");
    }
}
