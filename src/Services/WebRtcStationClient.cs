using System.Text.Json;
using SIPSorcery.Net;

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
