/*
 * Runs a radio station bridge. StartAsync authorizes with the server API, configures and connects
 * the rig over CAT, and starts three background loops that share one linked cancellation token.
 * The heartbeat loop reports rig state every five seconds and runs the commands the server
 * returns. The audio loop polls for the current audio session and passes its signalling messages
 * to the WebRTC bridge, and the meter loop pushes meter readings every 150 ms. StopAsync cancels
 * the token, waits for the loops, then shuts down audio, the live broadcast and the rig, in that
 * order.
 */
using DorviVel.StationBridge.Models;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorviVel.StationBridge.Services;

public sealed class StationBridgeEngine : IAsyncDisposable
{
    private readonly BridgeNativeApiClient _api = new();
    private readonly Ft710Controller _rig = new();
    private readonly WebRtcAudioBridge _audio;
    private readonly NativeLiveBroadcastService _live;
    /// <summary>
    /// A non-null value is what IsRunning reports, so it marks a started bridge; StopAsync clears
    /// it first.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _heartbeatTask;
    private Task? _audioTask;
    private Task? _meterTask;
    /// <summary>
    /// The session key and signal cursor belong to the current audio session; both reset when the
    /// key changes and on stop, so polling restarts from signal 0.
    /// </summary>
    private string _sessionKey = string.Empty;
    private long _lastSignalId;

    public event Action<string>? Log;
    public event Action<string>? StatusChanged;
    public event Action<RigState>? RigStateChanged;
    public event Action? Superseded;
    public bool IsRunning => _runCts is not null;
    public string BridgeName { get; private set; } = "Home Station";
    public Ft710Controller Rig => _rig;
    public WebRtcAudioBridge Audio => _audio;
    public NativeLiveBroadcastService Live => _live;

    /// <summary>
    /// The audio and live services share this engine's API client and rig controller, and their log
    /// and state events are forwarded through this engine's events.
    /// </summary>
    public StationBridgeEngine()
    {
        _audio = new WebRtcAudioBridge(_api, _rig);
        _live = new NativeLiveBroadcastService(_api, _rig);
        _rig.Log += WriteLog;
        _rig.StateChanged += state => RigStateChanged?.Invoke(state);
        _audio.Log += WriteLog;
        _audio.StateChanged += state => StatusChanged?.Invoke(state);
        _live.Log += WriteLog;
    }

    /// <summary>
    /// A second call while running does nothing. Any failure during startup runs StopAsync before
    /// rethrowing, so a rig that was already connected is disconnected again.
    /// </summary>
    public async Task StartAsync(BridgeSettings settings, string bridgeToken, CancellationToken cancellationToken = default)
    {
        if (IsRunning) return;
        try
        {
            StatusChanged?.Invoke("Authorizing Station Bridge…");
            _api.Configure(settings.ApiUrl, bridgeToken);
            BridgeName = await _api.ValidateAsync(cancellationToken);
            var radio = RadioCatalog.Find(settings.RadioModel);
            byte civAddress = 0;
            // Accepts forms like "94", "94h" or "0x94"; anything that is not valid hex leaves the
            // CI-V address at 0.
            var cleanCiv = (settings.CivAddress ?? string.Empty).Trim().TrimEnd('h', 'H').Replace("0x", "", StringComparison.OrdinalIgnoreCase);
            // For example "0x94" and "94h" both become "94", which parses to 0x94 (148).
            if (byte.TryParse(cleanCiv, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var parsedCiv))
                civAddress = parsedCiv;
            _rig.Configure(radio, civAddress, settings.PttMethod, settings.HamlibAddress, settings.HamlibModel);
            // Negative minutes are clamped to 0, which the log below reports as no time limit; 3
            // minutes gives 180 seconds.
            _rig.TxLimitSeconds = Math.Max(0, settings.TxLimitMinutes) * 60;
            _rig.BandLock = settings.BandLock;
            // Any region other than 1, 2 or 3 falls back to Region 2.
            _rig.ItuRegion = settings.ItuRegion is 1 or 2 or 3 ? settings.ItuRegion : 2;
            WriteLog($"Transmit safety: {(settings.TxLimitMinutes <= 0 ? "no time limit" : settings.TxLimitMinutes + " min limit")}, band lock {(settings.BandLock ? "on (ITU Region " + _rig.ItuRegion + ")" : "off")}.");
            _api.RadioModel = radio.Family == RigFamily.Hamlib ? $"Hamlib model {settings.HamlibModel}" : radio.Name;

            StatusChanged?.Invoke("Connecting " + radio.Name + " CAT…");
            await _rig.ConnectAsync(settings.ComPort, settings.BaudRate, cancellationToken);
            await _rig.PrepareUsbTransmitAsync(cancellationToken);
            // Audio is first configured with an empty session key; the real key is applied once
            // the audio loop sees a session.
            _audio.Configure(string.Empty, settings.RadioAudioInputIndex, settings.RadioAudioOutputIndex);
            // The run token is linked to the caller's token, so cancelling either one ends all
            // loops. The loop tasks are stored but not awaited here.
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _runCts.Token;
            _heartbeatTask = HeartbeatLoopAsync(token);
            _audioTask = AudioLoopAsync(settings, token);
            _meterTask = MeterLoopAsync(token);
            StatusChanged?.Invoke(BridgeName + " online — waiting for Remote Rig audio");
            WriteLog("Native Station Bridge started. No browser or website shell is in use.");
        }
        catch
        {
            await StopAsync();
            throw;
        }
    }

    public async Task StopAsync()
    {
        // _runCts is cleared before cancelling, so IsRunning is already false while the loops wind
        // down, and a repeated call finds nothing to cancel.
        var cts = _runCts;
        _runCts = null;
        if (cts is not null) cts.Cancel();
        // Each loop is awaited in turn. Cancellation is expected, and any other exception is only
        // logged so the teardown below still runs.
        foreach (var task in new[] { _heartbeatTask, _audioTask, _meterTask })
        {
            if (task is null) continue;
            try { await task; }
            catch (OperationCanceledException) { }
            catch (Exception ex) { WriteLog("Stop: " + ex.Message); }
        }
        _heartbeatTask = _audioTask = _meterTask = null;
        cts?.Dispose();
        // Closing the peer drops PTT before the CAT link is disconnected, so the
        // radio is not left keyed.
        await _audio.ClosePeerAsync(sendHangup: true);
        await _live.StopAsync();
        await _rig.DisconnectAsync();
        _lastSignalId = 0;
        _sessionKey = string.Empty;
        StatusChanged?.Invoke("Station Bridge stopped");
    }

    private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var commands = await _api.HeartbeatAsync(_rig.State, cancellationToken);
                // Only the highest-Id PTT command in a batch is executed; earlier PTT requests in
                // the same heartbeat are superseded, so a stale key-up or key-down is not
                // replayed. A disconnect with a higher Id supersedes it too, so it is not keyed
                // again after the disconnect released PTT.
                var ptt = commands.Where(x => NormalizeType(x.Type) == "ptt").OrderBy(x => x.Id).LastOrDefault();
                // Example: a PTT command with Id 7 and a disconnect with Id 9 drops the PTT. If
                // the disconnect has Id 5 instead, PTT 7 still runs after it.
                if (ptt is not null && commands.Any(x => NormalizeType(x.Type) == "disconnect" && x.Id > ptt.Id)) ptt = null;
                // Non-PTT commands run first, in the order returned, so the chosen PTT change is
                // always the last action of the batch.
                foreach (var command in commands.Where(x => NormalizeType(x.Type) != "ptt"))
                    await ExecuteCommandAsync(command, cancellationToken);
                if (ptt is not null) await ExecuteCommandAsync(ptt, cancellationToken);
            }
            catch (OperationCanceledException) { break; }
            catch (StationBridgeSupersededException ex)
            {
                WriteLog("TAKEOVER: " + ex.Message);
                StatusChanged?.Invoke("This station was replaced by a newer Station Bridge sign-in");
                // Cancelling the shared run token ends all three loops. The rig link and audio
                // peer stay open until StopAsync is called.
                _runCts?.Cancel();
                Superseded?.Invoke();
                break;
            }
            catch (Exception ex)
            {
                WriteLog("Heartbeat: " + ex.Message);
                // Other errors are only logged, and the loop retries after the usual five-second
                // delay.
                StatusChanged?.Invoke("Server heartbeat will retry; local radio remains safe");
            }
            await DelaySafe(TimeSpan.FromSeconds(5), cancellationToken);
        }
    }

    private async Task AudioLoopAsync(BridgeSettings settings, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var session = await _api.CurrentAudioSessionAsync(cancellationToken);
                if (session is not null)
                {
                    // The ordinal comparison detects a new session. The signal cursor is reset to
                    // 0 and the audio bridge is reconfigured with the new key.
                    if (!string.Equals(_sessionKey, session.SessionKey, StringComparison.Ordinal))
                    {
                        _sessionKey = session.SessionKey;
                        _lastSignalId = 0;
                        _audio.Configure(_sessionKey, settings.RadioAudioInputIndex, settings.RadioAudioOutputIndex);
                        StatusChanged?.Invoke("Remote device requested audio; preparing encrypted TURN relay…");
                    }
                    var signals = await _api.PollSignalsAsync(_sessionKey, _lastSignalId, cancellationToken);
                    foreach (var signal in signals)
                    {
                        // The cursor is advanced before the signal is handled, so it already
                        // covers a signal even if handling it throws.
                        _lastSignalId = Math.Max(_lastSignalId, signal.Id);
                        await _audio.HandleSignalAsync(signal, session, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { WriteLog("Audio relay: " + ex.Message); }
            await DelaySafe(TimeSpan.FromMilliseconds(800), cancellationToken);
        }
    }

    private async Task MeterLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // No exception handling here: an exception from SendMeter ends this loop, and
            // StopAsync then logs it.
            _audio.SendMeter();
            await DelaySafe(TimeSpan.FromMilliseconds(150), cancellationToken);
        }
    }

    /// <summary>
    /// Each command is acknowledged once, with ok=false and the exception message on failure. A
    /// failed acknowledgement is only logged.
    /// </summary>
    private async Task ExecuteCommandAsync(BridgeCommand command, CancellationToken cancellationToken)
    {
        bool ok = false;
        string result = "Command completed";
        try
        {
            switch (NormalizeType(command.Type))
            {
                case "set_frequency":
                    // The value must be whole hertz, for example "14074000"; a non-numeric value
                    // is reported as a failed command.
                    if (!long.TryParse(command.Value, out var hz))
                        throw new InvalidOperationException("Invalid frequency.");
                    await _rig.SetFrequencyAsync(hz, cancellationToken);
                    break;
                case "set_mode":
                    await _rig.SetModeAsync(command.Value, cancellationToken);
                    break;
                case "ptt":
                    // Only the exact value "1" keys the transmitter; any other value releases it.
                    await _audio.SetPttFromFallbackAsync(command.Value == "1");
                    break;
                case "tuner":
                    await _rig.TuneAntennaAsync(cancellationToken);
                    break;
                case "poll":
                    await _rig.SendRawAsync("FA;", cancellationToken);
                    break;
                case "disconnect":
                    // A disconnect only releases PTT here; the session and CAT link stay up.
                    await _audio.SetPttFromFallbackAsync(false);
                    break;
                case "ft710_voice":
                    // The payload is JSON, optionally behind the envelope prefix. A missing action
                    // defaults to "stop", and a missing or non-integer slot defaults to 1; for
                    // example {"action":"play","slot":3}.
                    using (var document = JsonDocument.Parse(StripVoiceEnvelope(command.Value)))
                    {
                        var root = document.RootElement;
                        var action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "stop" : "stop";
                        var slot = root.TryGetProperty("slot", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n) ? n : 1;
                        await _rig.ControlVoiceAsync(action, slot, cancellationToken);
                    }
                    break;
                default:
                    // Unknown types reach the catch below and are reported to the server as
                    // failed.
                    throw new InvalidOperationException("Unknown Station Bridge command: " + command.Type);
            }
            ok = true;
            result = command.Type + " completed by native Station Bridge";
        }
        catch (Exception ex)
        {
            result = ex.Message;
            WriteLog($"Command #{command.Id}: {result}");
        }
        try { await _api.ReportCommandAsync(command.Id, ok, result, cancellationToken); }
        catch (Exception ex) { WriteLog("Command acknowledgement: " + ex.Message); }
    }

    /// <summary>
    /// For example "FT710-Voice" becomes "ft710_voice", and "Voice Memory" becomes "voice_memory",
    /// which maps to "ft710_voice" too.
    /// </summary>
    private static string NormalizeType(string value)
    {
        var normalized = value.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return normalized is "ft710voice" or "ft_710_voice" or "ft710_voice_memory" or "voice_memory" ? "ft710_voice" : normalized;
    }

    private static string StripVoiceEnvelope(string value) =>
        value.StartsWith("HRL_FT710_VOICE_V1:", StringComparison.Ordinal) ? value["HRL_FT710_VOICE_V1:".Length..] : value;

    /// <summary>
    /// Cancellation of the delay is swallowed, so each loop ends through its while condition
    /// instead of an exception.
    /// </summary>
    private static async Task DelaySafe(TimeSpan delay, CancellationToken cancellationToken)
    {
        try { await Task.Delay(delay, cancellationToken); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Timestamps use local time with seconds resolution.
    /// </summary>
    private void WriteLog(string value) => Log?.Invoke($"{DateTime.Now:HH:mm:ss}  {value}");

    /// <summary>
    /// StopAsync runs first, so PTT is released and the loops have ended before the components are
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        await _audio.DisposeAsync();
        await _live.DisposeAsync();
        await _rig.DisposeAsync();
        _api.Dispose();
    }
}
