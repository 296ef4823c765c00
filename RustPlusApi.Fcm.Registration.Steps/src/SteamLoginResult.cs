/*
 * The SteamID and companion auth token that a finished Steam login hands back.
 */
namespace RustPlusApi.Fcm.Registration.Steps;

public sealed record SteamLoginResult(ulong SteamId, string Token);
