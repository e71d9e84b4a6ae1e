using System.Text.Json;

namespace DorviVel.StationBridge.Services;

/// <summary>
/// Username and Credential are nullable; records compare by value.
/// </summary>
public sealed record IceServerSpec(
    IReadOnlyList<string> Urls,
    string? Username,
    string? Credential);

public sealed record AudioSessionSpec(
    string SessionKey,
    IReadOnlyList<IceServerSpec> IceServers);

/// <summary>A command the service queued for this bridge, handed out once in a heartbeat.</summary>
public sealed record BridgeCommand(long Id, string Type, string Value);

/// <summary>An audio-session signal from the remote side; Payload is detached from its document.</summary>
public sealed record SignalMessage(long Id, string Type, JsonElement Payload);

/// <summary>A Live Radio signal from one listener, told apart by its viewer token.</summary>
public sealed record LiveSignalMessage(long Id, string ViewerToken, string Type, JsonElement Payload);

/// <summary>A started broadcast; Url is the public share link.</summary>
public sealed record LiveBroadcastSpec(
    long BroadcastId,
    string Slug,
    string Url,
    IReadOnlyList<IceServerSpec> IceServers);

public sealed record NativeLoginResult(string Callsign, string BridgeToken, string BridgeName);

/// <summary>
/// Thrown when the service refuses this bridge's token because a newer sign-in replaced it.
/// </summary>
public sealed class StationBridgeSupersededException(string message) : Exception(message);
