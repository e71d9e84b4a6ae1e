/*
 * Acts as the JSON-over-HTTPS client for a station bridge. LoginAsync trades a callsign and
 * password for a bridge token, and Configure stores an API URL and token. Every other public call
 * goes through CallAsync, which adds the action name and the stored token to the body and posts to
 * that one URL. ReadResponseAsync turns any response lacking a 2xx status and "ok": true into an
 * exception. Result fields are read leniently, so missing or mistyped values become empty strings,
 * zero or empty lists. Calls that use CallAsync throw until both the URL and token have been set
 * by Configure.
 */
namespace DorviVel.StationBridge.Services;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DorviVel.StationBridge.Models;

public sealed class BridgeNativeApiClient : IDisposable
{
    /// <summary>
    /// Read at the time of each heartbeat and live call, so changing it takes effect on the next
    /// request.
    /// </summary>
    public string RadioModel { get; set; } = RadioCatalog.DefaultName;

    /// <summary>
    /// One client is shared by every request and released in Dispose; a request running longer than
    /// 15 seconds ends with an exception from the awaited call.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Both stay empty until Configure assigns them, and CallAsync refuses to send while either is
    /// blank.
    /// </summary>
    private string _apiUrl = string.Empty;
    private string _token = string.Empty;

    public void Configure(string apiUrl, string bridgeToken)
    {
        // Only absolute https addresses pass, so plain http or a relative path throws here.
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The Station Bridge API URL must be a secure HTTPS address.");
        }

        _apiUrl = uri.ToString();
        // The minimum is 24 characters after surrounding whitespace is trimmed.
        _token = bridgeToken.Trim();
        if (_token.Length < 24)
        {
            throw new InvalidOperationException("Enter the private Station Bridge authorization from DorviVel Remote Rig settings.");
        }
    }

    public async Task<NativeLoginResult> LoginAsync(
        string apiUrl,
        string callsign,
        string password,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The Station Bridge sign-in address must be a secure HTTPS address.");
        }

        // Trimming and uppercasing means " ab1cd " becomes "AB1CD", which passes the 2 to 24
        // character range.
        var normalizedCallsign = callsign.Trim().ToUpperInvariant();
        if (normalizedCallsign.Length is < 2 or > 24 || string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Enter your DorviVel callsign and password.");
        }

        // Posted straight to the given address rather than through CallAsync, so it works before
        // Configure and sends no bridge token. The returned token is not stored here, and the
        // caller must pass it to Configure.
        using var response = await _http.PostAsJsonAsync(uri, new Dictionary<string, object?>
        {
            ["action"] = "native-login",
            ["callsign"] = normalizedCallsign,
            ["password"] = password
        }, cancellationToken);

        using var obj = await ReadResponseAsync(response, cancellationToken);
        // A missing or non-string token reads as "" and is rejected by the same 24 character
        // minimum that Configure applies.
        var token = ReadString(obj.RootElement, "bridgeToken");
        if (token.Length < 24)
        {
            throw new InvalidOperationException("DorviVel did not return a valid Station Bridge authorization.");
        }

        // If the response omits them, the callsign falls back to the normalized input and the name
        // falls back to "Home Station".
        return new NativeLoginResult(
            ReadString(obj.RootElement, "callsign", normalizedCallsign),
            token,
            ReadString(obj.RootElement, "bridgeName", "Home Station"));
    }

    public async Task<string> ValidateAsync(CancellationToken cancellationToken)
    {
        // No payload is passed, so the body carries only the action and the token.
        using var obj = await CallAsync("bridge-validate", null, cancellationToken);
        return ReadString(obj.RootElement, "bridgeName", "Home Station");
    }

    public async Task<IReadOnlyList<BridgeCommand>> HeartbeatAsync(RigState state, CancellationToken cancellationToken)
    {
        // signalRaw and signalLevel carry the TX values while PTT is on and the RX values
        // otherwise, while the rx and tx fields always send both. A frequency of 0 or less goes
        // out as JSON null.
        var payload = new Dictionary<string, object?>
        {
            ["bridgeReady"] = state.Connected,
            ["radioModel"] = RadioModel,
            ["frequencyHz"] = state.FrequencyHz > 0 ? state.FrequencyHz : null,
            ["band"] = state.Band,
            ["mode"] = state.Mode,
            ["signalRaw"] = state.Ptt ? state.TxRaw : state.RxRaw,
            ["signalLevel"] = state.Ptt ? state.TxLevel : state.RxLevel,
            ["rxSignalRaw"] = state.RxRaw,
            ["rxSignalLevel"] = state.RxLevel,
            ["txPowerRaw"] = state.TxRaw,
            ["txPowerLevel"] = state.TxLevel,
            ["ptt"] = state.Ptt
        };
        using var obj = await CallAsync("bridge-heartbeat", payload, cancellationToken);
        var commands = new List<BridgeCommand>();
        // A response without a "commands" array yields an empty list rather than an error.
        if (!obj.RootElement.TryGetProperty("commands", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return commands;
        }

        foreach (var item in items.EnumerateArray())
        {
            // A missing id reads as 0, and missing type or value fields read as "".
            commands.Add(new BridgeCommand(
                ReadLong(item, "id"),
                ReadString(item, "command_type"),
                ReadString(item, "command_value")));
        }

        return commands;
    }

    public async Task ReportCommandAsync(
        long commandId,
        bool success,
        string message,
        CancellationToken cancellationToken)
    {
        // The response body is only disposed, but a failed response still throws from CallAsync.
        using var _ = await CallAsync("bridge-result", new Dictionary<string, object?>
        {
            ["commandId"] = commandId,
            ["success"] = success,
            ["message"] = message
        }, cancellationToken);
    }

    public async Task<AudioSessionSpec?> CurrentAudioSessionAsync(CancellationToken cancellationToken)
    {
        using var obj = await CallAsync("audio-session-current", null, cancellationToken);
        var sessionKey = ReadString(obj.RootElement, "sessionKey");
        // An empty or whitespace session key is treated as no current session, and null is
        // returned instead of a spec.
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return null;
        }

        var iceServers = ParseIceServers(obj.RootElement);
        return new AudioSessionSpec(sessionKey, iceServers);
    }

    public async Task SendSignalAsync(
        string sessionKey,
        string signalType,
        object payload,
        CancellationToken cancellationToken)
    {
        using var _ = await CallAsync("audio-signal-send", new Dictionary<string, object?>
        {
            ["role"] = "bridge",
            ["sessionKey"] = sessionKey,
            ["signalType"] = signalType,
            ["payload"] = payload
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<SignalMessage>> PollSignalsAsync(
        string sessionKey,
        long afterId,
        CancellationToken cancellationToken)
    {
        // afterId is sent exactly as given, so the caller keeps track of which signal ids it has
        // already handled.
        using var obj = await CallAsync("audio-signal-poll", new Dictionary<string, object?>
        {
            ["role"] = "bridge",
            ["sessionKey"] = sessionKey,
            ["afterId"] = afterId
        }, cancellationToken);
        var signals = new List<SignalMessage>();
        if (!obj.RootElement.TryGetProperty("signals", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return signals;
        }

        foreach (var item in items.EnumerateArray())
        {
            // Entries without a "payload" property are skipped silently.
            if (item.TryGetProperty("payload", out var payload))
            {
                // The payload is cloned because the document is disposed when this method returns,
                // and an uncloned element would point into released memory.
                signals.Add(new SignalMessage(
                    ReadLong(item, "id"),
                    ReadString(item, "type"),
                    payload.Clone()));
            }
        }

        return signals;
    }

    public async Task<LiveBroadcastSpec> StartLiveAsync(RigState state, CancellationToken cancellationToken)
    {
        // RigPayload builds a new dictionary on each call, so keys added for one request never
        // carry into another.
        using var obj = await CallAsync("live-start", RigPayload(state), cancellationToken);
        return new LiveBroadcastSpec(
            ReadLong(obj.RootElement, "broadcastId"),
            ReadString(obj.RootElement, "slug"),
            ReadString(obj.RootElement, "url"),
            ParseIceServers(obj.RootElement));
    }

    public async Task HeartbeatLiveAsync(long broadcastId, RigState state, CancellationToken cancellationToken)
    {
        var payload = RigPayload(state);
        // broadcastId is added after RigPayload builds the dictionary, since the live-start
        // payload does not include it.
        payload["broadcastId"] = broadcastId;
        using var _ = await CallAsync("live-heartbeat", payload, cancellationToken);
    }

    public async Task StopLiveAsync(long broadcastId, CancellationToken cancellationToken)
    {
        using var _ = await CallAsync("live-stop", new Dictionary<string, object?>
        {
            ["broadcastId"] = broadcastId
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<LiveSignalMessage>> PollLiveSignalsAsync(long broadcastId, CancellationToken cancellationToken)
    {
        using var obj = await CallAsync("live-signal-poll", new Dictionary<string, object?>
        {
            ["broadcastId"] = broadcastId
        }, cancellationToken);
        var signals = new List<LiveSignalMessage>();
        if (!obj.RootElement.TryGetProperty("signals", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return signals;
        }

        foreach (var item in items.EnumerateArray())
        {
            if (item.TryGetProperty("payload", out var payload))
            {
                signals.Add(new LiveSignalMessage(
                    ReadLong(item, "id"),
                    ReadString(item, "viewerToken"),
                    ReadString(item, "type"),
                    payload.Clone()));
            }
        }

        return signals;
    }

    public async Task SendLiveSignalAsync(
        long broadcastId,
        string viewerToken,
        string signalType,
        object payload,
        CancellationToken cancellationToken)
    {
        using var _ = await CallAsync("live-signal-send", new Dictionary<string, object?>
        {
            ["broadcastId"] = broadcastId,
            ["viewerToken"] = viewerToken,
            ["signalType"] = signalType,
            ["payload"] = payload
        }, cancellationToken);
    }

    /// <summary>
    /// Differs from the heartbeat payload: it adds a fixed title and omits bridgeReady and the
    /// combined signal fields.
    /// </summary>
    private Dictionary<string, object?> RigPayload(RigState state)
        => new()
        {
            ["title"] = "Remote Station Live",
            ["radioModel"] = RadioModel,
            ["frequencyHz"] = state.FrequencyHz > 0 ? state.FrequencyHz : null,
            ["band"] = state.Band,
            ["mode"] = state.Mode,
            ["rxSignalRaw"] = state.RxRaw,
            ["rxSignalLevel"] = state.RxLevel,
            ["txPowerRaw"] = state.TxRaw,
            ["txPowerLevel"] = state.TxLevel,
            ["ptt"] = state.Ptt
        };

    private async Task<JsonDocument> CallAsync(
        string action,
        Dictionary<string, object?>? payload,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_apiUrl) || string.IsNullOrWhiteSpace(_token))
        {
            throw new InvalidOperationException("Station Bridge authorization is not configured.");
        }

        // A caller's dictionary is modified in place. Because action and bridgeToken are written
        // last, they overwrite any keys of the same name.
        var body = payload ?? [];
        body["action"] = action;
        body["bridgeToken"] = _token;

        using var response = await _http.PostAsJsonAsync(_apiUrl, body, cancellationToken);
        return await ReadResponseAsync(response, cancellationToken);
    }

    private static async Task<JsonDocument> ReadResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read whatever the status, so error responses can still supply their JSON
        // "error" text.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonDocument doc;
        try
        {
            // Any parse failure, including an empty body, becomes an InvalidOperationException
            // that carries the numeric status, such as 502.
            doc = JsonDocument.Parse(text);
        }
        catch
        {
            throw new InvalidOperationException($"DorviVel returned an invalid Station Bridge response ({(int)response.StatusCode}).");
        }

        // Both conditions are required, so a 200 status with "ok": false still fails, and so does
        // a 2xx response lacking "ok".
        if (!response.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            // Uses the server's "error" string when present, otherwise a message with the status
            // code, for example "Station Bridge request failed (500).".
            var error = ReadString(doc.RootElement, "error", $"Station Bridge request failed ({(int)response.StatusCode}).");
            // The document is disposed here because it is not returned on this path.
            doc.Dispose();
            // Only a 403 whose error text contains "authorization failed", matched
            // case-insensitively, raises the superseded exception; every other failure is an
            // InvalidOperationException.
            if (response.StatusCode == HttpStatusCode.Forbidden && error.Contains("authorization failed", StringComparison.OrdinalIgnoreCase))
            {
                throw new StationBridgeSupersededException("This Station Bridge was replaced by a newer station sign-in.");
            }
            throw new InvalidOperationException(error);
        }

        // The caller owns the returned document and must dispose it, as each caller in this class
        // does with using.
        return doc;
    }

    private static IReadOnlyList<IceServerSpec> ParseIceServers(JsonElement root)
    {
        var servers = new List<IceServerSpec>();
        if (!root.TryGetProperty("iceServers", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return servers;
        }

        foreach (var item in items.EnumerateArray())
        {
            var urls = new List<string>();
            // "urls" may be a single string or an array; any other JSON type contributes no URLs.
            if (item.TryGetProperty("urls", out var value))
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    urls.Add(value.GetString() ?? string.Empty);
                }
                else if (value.ValueKind == JsonValueKind.Array)
                {
                    urls.AddRange(value.EnumerateArray().Select(x => x.GetString() ?? string.Empty));
                }
            }

            // Blank entries are dropped, so a server whose URLs are ["", " "] is left out
            // entirely.
            urls.RemoveAll(string.IsNullOrWhiteSpace);
            if (urls.Count > 0)
            {
                servers.Add(new IceServerSpec(
                    urls,
                    ReadString(item, "username"),
                    ReadString(item, "credential")));
            }
        }

        return servers;
    }

    /// <summary>
    /// Non-string values such as numbers or null return the fallback, so "bridgeName": 5 gives
    /// "Home Station" in ValidateAsync.
    /// </summary>
    private static string ReadString(JsonElement element, string name, string fallback = "")
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Returns 0 when the property is missing, is not a JSON number (such as a string or null) or
    /// does not fit in a long, so callers cannot tell 0 apart from absent.
    /// </summary>
    private static long ReadLong(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var v) ? v : 0;

    /// <summary>
    /// Releases the shared HTTP client, and any request made after this fails.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }
}
