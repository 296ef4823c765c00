/*
 * STAND-IN for the RustPlusApi.Fcm library's push listener, with only the members this project
 * uses. ConnectAsync opens the device's push stream at the push service (stubs/StandInServer plays
 * it), one JSON message a line. Each Rust+ pairing message raises the event for its kind: a server
 * pairing, or a smart switch, smart alarm or storage monitor pairing with the entity id as data.
 * A failure raises ErrorOccurred, the end of the stream Disconnected.
 */
using System.Globalization;
using System.Text.Json;
using RustPlusApi.Fcm.Data;
using RustPlusApi.Fcm.Registration;

namespace RustPlusApi.Fcm;

public sealed class RustPlusFcm : IDisposable
{
    private readonly Credentials _credentials;
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly CancellationTokenSource _stop = new();

    public RustPlusFcm(Credentials credentials) => _credentials = credentials;

    public event EventHandler<Notification<ServerData?>>? OnServerPairing;
    public event EventHandler<Notification<ulong?>>? OnSmartSwitchPairing;
    public event EventHandler<Notification<ulong?>>? OnSmartAlarmPairing;
    public event EventHandler<Notification<ulong?>>? OnStorageMonitorPairing;
    public event EventHandler<Exception>? ErrorOccurred;
    public event EventHandler? Disconnected;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, FcmRegistration.PushService + "/mcs/stream");
        request.Headers.TryAddWithoutValidation("Authorization", AndroidFcmRegister.Authorization(_credentials.Gcm));
        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        _ = ListenAsync(response);
    }

    private async Task ListenAsync(HttpResponseMessage response)
    {
        try
        {
            using (response)
            using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync(_stop.Token)))
            {
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                {
                    Dispatch(line);
                }
            }
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ErrorOccurred?.Invoke(this, exception);
        }
    }

    private void Dispatch(string line)
    {
        using var message = JsonDocument.Parse(line);
        var data = message.RootElement.GetProperty("data");
        if (data.GetProperty("channelId").GetString() != "pairing") return;
        using var document = JsonDocument.Parse(data.GetProperty("body").GetString()!);
        var body = document.RootElement;
        Notification<T> Notice<T>(T value) => new()
        {
            ServerId = Guid.TryParse(Text(body, "id"), out var server) ? server : Guid.Empty,
            PlayerId = ulong.TryParse(Text(body, "playerId"), NumberStyles.None, CultureInfo.InvariantCulture, out var player) ? player : 0,
            PlayerToken = int.TryParse(Text(body, "playerToken"), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var token) ? token : 0,
            Data = value
        };
        if (Text(body, "type") == "server")
        {
            OnServerPairing?.Invoke(this, Notice<ServerData?>(new ServerData
            {
                Ip = Text(body, "ip") ?? "",
                Name = Text(body, "name"),
                Port = int.TryParse(Text(body, "port"), NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : 0
            }));
            return;
        }
        var entity = Notice<ulong?>(ulong.TryParse(Text(body, "entityId"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null);
        var handler = Text(body, "entityType") switch
        {
            "1" => OnSmartSwitchPairing,
            "2" => OnSmartAlarmPairing,
            "3" => OnStorageMonitorPairing,
            _ => null
        };
        handler?.Invoke(this, entity);
    }

    /// <summary>Rust+ pushes carry numbers as strings; both forms are read.</summary>
    private static string? Text(JsonElement body, string name)
        => body.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
            : null;

    public void Dispose()
    {
        _stop.Cancel();
        _httpClient.Dispose();
    }
}
