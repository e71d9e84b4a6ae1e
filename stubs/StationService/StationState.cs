// Stand-in for the remote-operation service's accounts and actions, for development and tests only:
// sign-in, bridge tokens, commands, heartbeats, audio signalling and live broadcasts, all in memory.
namespace StationService;

using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Everything the stand-in knows, in memory and behind one lock: accounts and their current bridge
/// token, queued commands and their results, the last heartbeat, audio sessions with their signals,
/// and live broadcasts with their listeners. Every request is one JSON object whose "action" picks
/// the handler; answers are {"ok":true,…} with 200, or {"ok":false,"error":…} with a 4xx status.
/// Nothing is canned: every answer is built from what callers sent earlier.
/// </summary>
internal sealed class StationState
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);
    // Every token ever issued stays here, so a replaced token can be told apart from a made-up one.
    private readonly Dictionary<string, Account> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Broadcast> _broadcasts = new(StringComparer.Ordinal);
    private long _lastId;

    public string BaseUrl { get; set; } = "";

    public void AddAccount(string callsign, string password, string bridgeName)
    {
        var key = callsign.Trim().ToUpperInvariant();
        _accounts[key] = new Account(key, password, bridgeName);
    }

    public IReadOnlyList<string> DescribeAccounts()
        => _accounts.Values.Select(a => $"{a.Callsign} / {a.Password} / {a.BridgeName}").ToList();

    public static JsonObject Error(string message) => new() { ["ok"] = false, ["error"] = message };

    /// <summary>Runs one action and returns the HTTP status with the JSON answer.</summary>
    public (int Status, JsonObject Answer) Handle(JsonObject body)
    {
        lock (_gate)
        {
            try
            {
                var answer = Dispatch(Text(body, "action"), body);
                answer.Insert(0, "ok", true);
                return (200, answer);
            }
            catch (Refusal refusal)
            {
                return (refusal.Status, Error(refusal.Message));
            }
        }
    }

    /// <summary>The share link's page: a plain line about what the broadcast is tuned to.</summary>
    public string? LivePage(string slug)
    {
        lock (_gate)
        {
            if (!_broadcasts.TryGetValue(slug, out var live))
            {
                return null;
            }
            string Field(string name) => WebUtility.HtmlEncode(live.Rig[name]?.ToString() ?? "");
            return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{Field("title")}</title></head><body>"
                + $"<h1>{Field("title")}</h1><p>{Field("radioModel")}: {Field("frequencyHz")} Hz, {Field("band")}, {Field("mode")}"
                + $" ({(live.Active ? "on air" : "ended")})</p></body></html>";
        }
    }

    private JsonObject Dispatch(string action, JsonObject body)
    {
        switch (action)
        {
            // The bridge's own actions.
            case "native-login":
            {
                var account = SignIn(body);
                account.Token = NewToken(32);
                _tokens[account.Token] = account;
                return new() { ["callsign"] = account.Callsign, ["bridgeToken"] = account.Token, ["bridgeName"] = account.BridgeName };
            }
            case "bridge-validate":
                return new() { ["bridgeName"] = Bridge(body).BridgeName };
            case "bridge-heartbeat":
            {
                var account = Bridge(body);
                account.State = Rig(body);
                account.StateAt = DateTimeOffset.UtcNow;
                account.State["receivedAt"] = account.StateAt.Value.ToString("O");
                var commands = new JsonArray();
                foreach (var command in account.Commands.Where(c => !c.HandedOut))
                {
                    command.HandedOut = true;
                    commands.Add(new JsonObject { ["id"] = command.Id, ["command_type"] = command.Type, ["command_value"] = command.Value });
                }
                return new() { ["commands"] = commands };
            }
            case "bridge-result":
            {
                var command = FindCommand(Bridge(body), Number(body, "commandId"));
                command.Result = new JsonObject
                {
                    ["success"] = body["success"] is JsonValue v && v.GetValueKind() == JsonValueKind.True,
                    ["message"] = Text(body, "message")
                };
                return [];
            }
            case "audio-session-current":
            {
                var account = Bridge(body);
                if (account.OpenSession is null)
                {
                    return new() { ["sessionKey"] = "" };
                }
                return new() { ["sessionKey"] = account.OpenSession, ["iceServers"] = IceServerList() };
            }
            case "audio-signal-send":
                return new() { ["id"] = AddSignal(Session(Bridge(body), body).Signals, "bridge", body) };
            case "audio-signal-poll":
                return new() { ["signals"] = Signals(Session(Bridge(body), body).Signals, "remote", Number(body, "afterId")) };
            case "live-start":
            {
                var account = Bridge(body);
                // One broadcast per station: a new start ends the one before.
                foreach (var old in _broadcasts.Values.Where(b => b.Owner == account))
                {
                    old.Active = false;
                }
                var live = new Broadcast(++_lastId, NewToken(9), account) { Rig = Rig(body) };
                _broadcasts[live.Slug] = live;
                return new()
                {
                    ["broadcastId"] = live.Id,
                    ["slug"] = live.Slug,
                    ["url"] = $"{BaseUrl}/live/{live.Slug}",
                    ["iceServers"] = IceServerList()
                };
            }
            case "live-heartbeat":
            {
                var live = OwnBroadcast(body);
                if (!live.Active)
                {
                    throw new Refusal(409, "This broadcast has ended.");
                }
                live.Rig = Rig(body);
                live.UpdatedAt = DateTimeOffset.UtcNow;
                return [];
            }
            case "live-stop":
                OwnBroadcast(body).Active = false;
                return [];
            case "live-signal-poll":
            {
                // There is no cursor, so each listener signal is handed over exactly once.
                var signals = new JsonArray();
                foreach (var signal in OwnBroadcast(body).Signals.Where(s => s.From == "viewer" && !s.HandedOut))
                {
                    signal.HandedOut = true;
                    signals.Add(signal.ToJson(withViewer: true));
                }
                return new() { ["signals"] = signals };
            }
            case "live-signal-send":
            {
                var live = OwnBroadcast(body);
                return new() { ["id"] = AddSignal(live.Signals, "bridge", body, Viewer(live, body)) };
            }

            // The remote operator's side, signed in by callsign and password on every call.
            case "remote-command-queue":
            {
                var account = SignIn(body);
                var type = Text(body, "commandType");
                if (type.Length == 0)
                {
                    throw new Refusal(400, "commandType is required.");
                }
                // A non-string value is passed on as its JSON text, since the bridge reads a string.
                var value = body["commandValue"] is { } node && node.GetValueKind() != JsonValueKind.String ? node.ToJsonString() : Text(body, "commandValue");
                var command = new Command(++_lastId, type, value);
                account.Commands.Add(command);
                return new() { ["id"] = command.Id };
            }
            case "remote-command-result":
            {
                var command = FindCommand(SignIn(body), Number(body, "id"));
                return new() { ["delivered"] = command.HandedOut, ["result"] = command.Result?.DeepClone() };
            }
            case "remote-state":
            {
                var account = SignIn(body);
                var online = account.StateAt is { } at && DateTimeOffset.UtcNow - at < TimeSpan.FromSeconds(15);
                // The station's latest broadcast, so a run can find the listener link.
                var live = _broadcasts.Values.Where(b => b.Owner == account).MaxBy(b => b.Id);
                return new()
                {
                    ["bridgeName"] = account.BridgeName,
                    ["online"] = online,
                    ["state"] = account.State?.DeepClone(),
                    ["live"] = live is null ? null : new JsonObject
                    {
                        ["broadcastId"] = live.Id,
                        ["slug"] = live.Slug,
                        ["url"] = $"{BaseUrl}/live/{live.Slug}",
                        ["active"] = live.Active
                    }
                };
            }
            case "remote-audio-open":
            {
                // A new session replaces the open one; the bridge sees the new key on its next poll.
                var account = SignIn(body);
                account.OpenSession = NewToken(18);
                account.Sessions[account.OpenSession] = new AudioSession();
                return new() { ["sessionKey"] = account.OpenSession };
            }
            case "remote-audio-close":
                SignIn(body).OpenSession = null;
                return [];
            case "remote-signal-send":
                return new() { ["id"] = AddSignal(Session(SignIn(body), body).Signals, "remote", body) };
            case "remote-signal-poll":
                return new() { ["signals"] = Signals(Session(SignIn(body), body).Signals, "bridge", Number(body, "afterId")) };

            // A listener's side: public, by the broadcast's slug.
            case "live-get":
            {
                var live = PublicBroadcast(body);
                var broadcast = new JsonObject { ["broadcastId"] = live.Id, ["slug"] = live.Slug, ["active"] = live.Active };
                foreach (var name in new[] { "title", "radioModel", "frequencyHz", "band", "mode" })
                {
                    broadcast[name] = live.Rig[name]?.DeepClone();
                }
                broadcast["listeners"] = live.Viewers.Count(v => !v.Value);
                broadcast["updatedAt"] = live.UpdatedAt.ToString("O");
                return new() { ["broadcast"] = broadcast };
            }
            case "live-join":
            {
                var live = PublicBroadcast(body);
                if (!live.Active)
                {
                    throw new Refusal(409, "This broadcast has ended.");
                }
                var viewerToken = NewToken(18);
                live.Viewers[viewerToken] = false;
                return new() { ["viewerToken"] = viewerToken };
            }
            case "viewer-signal-send":
            {
                var live = PublicBroadcast(body);
                var viewerToken = Viewer(live, body);
                if (Text(body, "signalType") is "leave" or "hangup")
                {
                    live.Viewers[viewerToken] = true;
                }
                return new() { ["id"] = AddSignal(live.Signals, "viewer", body, viewerToken) };
            }
            case "viewer-signal-poll":
            {
                var live = PublicBroadcast(body);
                var viewerToken = Viewer(live, body);
                var afterId = Number(body, "afterId");
                var signals = new JsonArray();
                foreach (var signal in live.Signals.Where(s => s.From == "bridge" && s.ViewerToken == viewerToken && s.Id > afterId))
                {
                    signals.Add(signal.ToJson());
                }
                return new() { ["signals"] = signals };
            }
            default:
                throw new Refusal(400, $"Unknown action \"{action}\".");
        }
    }

    private Account SignIn(JsonObject body)
    {
        if (!_accounts.TryGetValue(Text(body, "callsign").Trim().ToUpperInvariant(), out var account) ||
            account.Password != Text(body, "password"))
        {
            throw new Refusal(401, "Callsign or password is incorrect.");
        }
        return account;
    }

    /// <summary>
    /// A token that was never issued gets 401; one replaced by a newer sign-in gets 403 with
    /// "authorization failed", which the bridge treats as being taken over.
    /// </summary>
    private Account Bridge(JsonObject body)
    {
        var token = Text(body, "bridgeToken");
        if (!_tokens.TryGetValue(token, out var account))
        {
            throw new Refusal(401, "Station Bridge authorization failed.");
        }
        if (account.Token != token)
        {
            throw new Refusal(403, "Station Bridge authorization failed: a newer sign-in replaced this station.");
        }
        return account;
    }

    private static Command FindCommand(Account account, long id)
        => account.Commands.FirstOrDefault(c => c.Id == id) ?? throw new Refusal(404, $"Unknown command {id}.");

    private static AudioSession Session(Account account, JsonObject body)
        => account.Sessions.TryGetValue(Text(body, "sessionKey"), out var session)
            ? session
            : throw new Refusal(404, "Unknown audio session.");

    private Broadcast OwnBroadcast(JsonObject body)
    {
        var account = Bridge(body);
        var id = Number(body, "broadcastId");
        return _broadcasts.Values.FirstOrDefault(b => b.Id == id && b.Owner == account)
            ?? throw new Refusal(404, $"Unknown broadcast {id}.");
    }

    private Broadcast PublicBroadcast(JsonObject body)
        => _broadcasts.TryGetValue(Text(body, "slug"), out var live) ? live : throw new Refusal(404, "Unknown broadcast.");

    private static string Viewer(Broadcast live, JsonObject body)
    {
        var viewerToken = Text(body, "viewerToken");
        return live.Viewers.ContainsKey(viewerToken) ? viewerToken : throw new Refusal(404, "Unknown listener.");
    }

    private long AddSignal(List<Signal> signals, string from, JsonObject body, string viewerToken = "")
    {
        var type = Text(body, "signalType");
        if (type.Length == 0 || !body.ContainsKey("payload"))
        {
            throw new Refusal(400, "signalType and payload are required.");
        }
        var signal = new Signal(++_lastId, from, type, body["payload"]?.DeepClone(), viewerToken);
        signals.Add(signal);
        return signal.Id;
    }

    private static JsonArray Signals(List<Signal> signals, string from, long afterId)
        => new(signals.Where(s => s.From == from && s.Id > afterId).Select(s => (JsonNode)s.ToJson()).ToArray());

    // A loopback STUN address: the stand-in WebRTC library only talks on loopback anyway.
    private static JsonArray IceServerList() => [new JsonObject { ["urls"] = new JsonArray("stun:127.0.0.1:3478") }];

    /// <summary>The reported fields: the whole body without the routing and authorization keys.</summary>
    private static JsonObject Rig(JsonObject body)
    {
        var rig = (JsonObject)body.DeepClone();
        rig.Remove("action");
        rig.Remove("bridgeToken");
        rig.Remove("broadcastId");
        return rig;
    }

    private static string Text(JsonObject body, string name)
        => body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>Accepts a JSON number or a numeric string; anything else is 0.</summary>
    private static long Number(JsonObject body, string name)
        => body[name] is JsonValue value && (value.TryGetValue<long>(out var number) || long.TryParse(Text(body, name), out number)) ? number : 0;

    /// <summary>Random URL-safe text; 32 bytes give a 43-character bridge token.</summary>
    private static string NewToken(int bytes)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed class Refusal(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    private sealed class Account(string callsign, string password, string bridgeName)
    {
        public string Callsign { get; } = callsign;
        public string Password { get; } = password;
        public string BridgeName { get; } = bridgeName;
        public string? Token { get; set; }
        public List<Command> Commands { get; } = [];
        public JsonObject? State { get; set; }
        public DateTimeOffset? StateAt { get; set; }
        public Dictionary<string, AudioSession> Sessions { get; } = new(StringComparer.Ordinal);
        public string? OpenSession { get; set; }
    }

    private sealed record Command(long Id, string Type, string Value)
    {
        public bool HandedOut { get; set; }
        public JsonObject? Result { get; set; }
    }

    private sealed class AudioSession
    {
        public List<Signal> Signals { get; } = [];
    }

    private sealed record Signal(long Id, string From, string Type, JsonNode? Payload, string ViewerToken)
    {
        public bool HandedOut { get; set; }

        public JsonObject ToJson(bool withViewer = false)
        {
            var json = new JsonObject { ["id"] = Id };
            if (withViewer)
            {
                json["viewerToken"] = ViewerToken;
            }
            json["type"] = Type;
            json["payload"] = Payload?.DeepClone();
            return json;
        }
    }

    private sealed class Broadcast(long id, string slug, Account owner)
    {
        public long Id { get; } = id;
        public string Slug { get; } = slug;
        public Account Owner { get; } = owner;
        public bool Active { get; set; } = true;
        public JsonObject Rig { get; set; } = [];
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
        public Dictionary<string, bool> Viewers { get; } = new(StringComparer.Ordinal);
        public List<Signal> Signals { get; } = [];
    }
}
