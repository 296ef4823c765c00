/*
 * STAND-IN for the RustPlusApi.Fcm library's data types, with only the members this project uses:
 * the push credentials a device holds, a pairing notification and the server pairing it describes.
 */
namespace RustPlusApi.Fcm.Data;

public sealed class GcmCredentials
{
    public ulong AndroidId { get; set; }
    public ulong SecurityToken { get; set; }
    public string? Token { get; set; }
}

public sealed class Credentials
{
    public GcmCredentials Gcm { get; set; } = new();
    public string? ExpoPushToken { get; set; }
}

public sealed class Notification<T>
{
    public Guid ServerId { get; set; }
    public ulong PlayerId { get; set; }
    public int PlayerToken { get; set; }
    public T? Data { get; set; }
}

/// <summary>The game server named in a server pairing push.</summary>
public sealed class ServerData
{
    public string Ip { get; set; } = "";
    public string? Name { get; set; }
    public int Port { get; set; }
}

public sealed class ServerPairing
{
    public ulong PlayerId { get; set; }
    public int PlayerToken { get; set; }
    public Guid ServerId { get; set; }
    public string Ip { get; set; } = "";
    public string? Name { get; set; }
    public int Port { get; set; }
}
