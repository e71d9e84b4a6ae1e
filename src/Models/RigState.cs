/*
 * Immutable records holding a snapshot of radio rig state, and bridge telemetry that pairs
 * network, radio and audio status with that snapshot.
 */
using System;

namespace DorviVel.StationBridge.Models;

/// <summary>
/// With every default, the rig reads as disconnected at zero hertz, with a dash for band and mode
/// and null levels.
/// </summary>
public sealed record RigState(
    bool Connected = false,
    long FrequencyHz = 0,
    string Band = "—",
    string Mode = "—",
    bool Ptt = false,
    int? RxRaw = null,
    double? RxLevel = null,
    int? TxRaw = null,
    double? TxLevel = null,
    DateTimeOffset? LastResponse = null);

public sealed record BridgeTelemetry(string NetworkState, string RadioState, string AudioState, RigState Rig);
