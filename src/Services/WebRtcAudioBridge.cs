/*
 * Connects a remote browser's WebRTC session to a USB-attached radio. It answers offers that
 * arrive as signals, wires a Windows audio endpoint as both the receive source and the transmit
 * sink, and exchanges ICE candidates through the API client. Three data channels carry fast PTT
 * traffic and queries, reliable radio commands with id-tagged results, and raw microphone PCM for
 * a separate output. Keying only happens after fresh microphone frames arrive on PCM or RTP
 * following the request, and a 45-second watchdog releases PTT. `_peerLock` serializes offer
 * handling, and `_localIceLock` keeps local candidates buffered until the answer has been sent.
 */
using System.Net;
using System.Text.Json;
using DorviVel.StationBridge.Models;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Windows;

namespace DorviVel.StationBridge.Services;

/// <summary>
/// Owns the peer connection, the audio endpoint and the PCM output. DisposeAsync closes the peer
/// without sending a hangup, then disposes the PCM output and the lock.
/// </summary>
public sealed class WebRtcAudioBridge : IAsyncDisposable
{
    private readonly BridgeNativeApiClient _api;
    private readonly Ft710Controller _rig;
    /// <summary>
    /// Serializes AcceptOfferAsync so overlapping offers cannot tear down and rebuild peers at the
    /// same time. ClosePeerAsync does not take this lock.
    /// </summary>
    private readonly SemaphoreSlim _peerLock = new(1, 1);
    /// <summary>
    /// Remote candidates that arrive before any remote description exists. They are replayed into
    /// the next peer right after setRemoteDescription, and are dropped when the session key
    /// changes.
    /// </summary>
    private readonly List<RTCIceCandidateInit> _pendingRemoteIce = [];
    /// <summary>
    /// Guards `_earlyLocalIce`, `_answerSignalSent` and `_firstRelayCandidate`, so the candidate
    /// callback and offer/close handling see them consistently.
    /// </summary>
    private readonly object _localIceLock = new();
    /// <summary>
    /// Local candidates gathered before the answer is sent, held back so the remote side always
    /// receives the answer first.
    /// </summary>
    private readonly List<LocalIceSignal> _earlyLocalIce = [];
    private readonly PcmRadioOutput _pcmOutput = new();
    private RTCPeerConnection? _peer;
    private WindowsAudioEndPoint? _audio;
    private RTCDataChannel? _pttChannel;
    private RTCDataChannel? _commandChannel;
    private string _sessionKey = string.Empty;
    /// <summary>
    /// -1 means not yet configured. Both indexes are handed to WindowsAudioEndPoint as device
    /// indexes.
    /// </summary>
    private int _inputIndex = -1;
    private int _outputIndex = -1;
    /// <summary>
    /// True once the endpoint has been started for the current peer. It is reset on every new offer
    /// and on close, so the next connected transition starts audio exactly once.
    /// </summary>
    private bool _started;
    private bool _answerSignalSent;
    /// <summary>
    /// Completed when a relay-type local candidate has been sent successfully.
    /// VerifyLocalRelayCandidateAsync waits on it for up to 7 seconds.
    /// </summary>
    private TaskCompletionSource<bool>? _firstRelayCandidate;
    private CancellationTokenSource? _pttWatchdog;
    /// <summary>
    /// Updated with Interlocked from the RTP callback and read by KeyWithFreshAudioAsync to detect
    /// microphone packets that arrived after a PTT request.
    /// </summary>
    private long _remoteMicRtpPackets;
    private long _lastRemoteMicRtpAtUnixMs;
    /// <summary>
    /// True while RTP feeds the current transmission. It stops incoming PCM packets from pausing
    /// the WebRTC sink.
    /// </summary>
    private bool _usingRtpTransmit;

    public event Action<string>? Log;
    public event Action<string>? StateChanged;

    public string State { get; private set; } = "Waiting for Remote Rig audio";
    public bool IsConnected => _peer?.connectionState == RTCPeerConnectionState.connected;
    /// <summary>
    /// Mirrors IsConnected; no separate relay check is made.
    /// </summary>
    public bool IsRelayConnected => IsConnected;

    public WebRtcAudioBridge(BridgeNativeApiClient api, Ft710Controller rig)
    {
        _api = api;
        _rig = rig;
    }

    /// <summary>
    /// The fallback path goes through the same freshness checks and exceptions as the PTT channel.
    /// </summary>
    public Task SetPttFromFallbackAsync(bool on)
    {
        return on ? KeyWithFreshAudioAsync() : ReleasePttAsync();
    }

    public void Configure(string sessionKey, int radioInputIndex, int radioOutputIndex)
    {
        // Pending remote candidates are cleared only when the key changes, so candidates queued
        // for the same session survive a reconfigure.
        if (!string.Equals(_sessionKey, sessionKey, StringComparison.Ordinal)) _pendingRemoteIce.Clear();
        _sessionKey = sessionKey;
        _inputIndex = radioInputIndex;
        _outputIndex = radioOutputIndex;
        // The PCM output is bound to the radio output device at 16000 Hz.
        _pcmOutput.Configure(_outputIndex, 16000);
    }

    public async Task HandleSignalAsync(SignalMessage signal, AudioSessionSpec session, CancellationToken cancellationToken)
    {
        // A signal for another session first tears down the current peer without a hangup, then
        // adopts the new key while keeping the device indexes.
        if (!string.Equals(session.SessionKey, _sessionKey, StringComparison.Ordinal))
        {
            await ClosePeerAsync(sendHangup: false);
            Configure(session.SessionKey, _inputIndex, _outputIndex);
        }

        // Signal types other than these three are ignored.
        switch (signal.Type)
        {
            case "offer":
                await AcceptOfferAsync(signal.Payload, session.IceServers, cancellationToken);
                break;
            case "ice":
                await AddRemoteIceAsync(signal.Payload);
                break;
            case "hangup":
                await ClosePeerAsync(sendHangup: false);
                SetState("Remote audio ended; waiting for the next connection");
                break;
        }
    }

    private async Task AcceptOfferAsync(JsonElement payload, IReadOnlyList<IceServerSpec> servers, CancellationToken cancellationToken)
    {
        // A payload without "sdp" makes GetProperty throw before the lock is taken; a null sdp
        // string becomes empty.
        var offer = new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = payload.GetProperty("sdp").GetString() ?? string.Empty };
        await _peerLock.WaitAsync(cancellationToken);
        try
        {
            // Local ICE state is reset before the new peer exists, so its candidates buffer until
            // the answer goes out. RunContinuationsAsynchronously stops TrySetResult, which is
            // called inside this lock, from running the waiter inline.
            lock (_localIceLock)
            {
                _earlyLocalIce.Clear();
                _answerSignalSent = false;
                _firstRelayCandidate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            // The fields are detached before the old peer is closed, so late callbacks from it
            // fail the reference check in OnConnectionStateAsync.
            var oldPeer = _peer;
            var oldAudio = _audio;
            _peer = null;
            _audio = null;
            _pttChannel = null;
            _commandChannel = null;
            _started = false;

            if (oldPeer is not null)
            {
                try
                {
                    oldPeer.Close("new signed audio offer");
                }
                catch (Exception ex)
                {
                    Log?.Invoke("Previous audio peer close: " + ex.Message);
                }

                // Dispose runs even if Close threw.
                oldPeer.Dispose();
            }

            if (oldAudio is not null)
            {
                try { await oldAudio.Close(); }
                catch (Exception ex) { Log?.Invoke("Previous audio close: " + ex.Message); }
            }

            // Output index first and input index second: the sink plays into the radio's transmit
            // input, and the source captures the radio's receive audio.
            var windowsAudio = new WindowsAudioEndPoint(new AudioEncoder(), _outputIndex, _inputIndex);
            var availableInputs = WindowsAudioEndPoint.GetAvailableAudioInputDevices();
            var hasInputs = availableInputs.Count > 0;

            windowsAudio.OnAudioSourceError += error => Log?.Invoke("Radio receive input: " + error);
            windowsAudio.OnAudioSinkError += error => Log?.Invoke("Radio transmit output: " + error);
            // Without any input device no encoded samples are forwarded. The sample handler reads
            // the `_peer` field, so after close or replacement samples go to whichever peer is
            // current, or are dropped.
            if (hasInputs)
            {
                windowsAudio.OnAudioSourceEncodedSample += (durationRtpUnits, encoded) =>
                    _peer?.SendAudio(durationRtpUnits, encoded);
            }

            var audioFormats = windowsAudio.GetAudioSourceFormats();
            // The first format is only a starting point; OnAudioFormatsNegotiated replaces it once
            // negotiation finishes.
            if (audioFormats.Count > 0)
            {
                windowsAudio.SetAudioSourceFormat(audioFormats[0]);
                windowsAudio.SetAudioSinkFormat(audioFormats[0]);
            }

            // Every URL of every server becomes its own RTCIceServer carrying that server's
            // credentials; a server with 3 URLs yields 3 entries.
            var configuration = new RTCConfiguration
            {
                iceServers = servers.SelectMany(server => server.Urls.Select(url => new RTCIceServer
                {
                    urls = url,
                    username = server.Username,
                    credential = server.Credential,
                    credentialType = RTCIceCredentialType.password
                })).ToList(),
                X_BindAddress = IPAddress.Any,
                X_DisableExternalIPResolutionOnStun = true
            };

            var peer = new RTCPeerConnection(configuration);
            _peer = peer;
            _audio = windowsAudio;
            // With inputs, a PCMU audio track is added. Without inputs the track is declared as
            // application type, and the second argument is true only in that case.
            peer.addTrack(new MediaStreamTrack(
                hasInputs ? SDPMediaTypesEnum.audio : SDPMediaTypesEnum.application,
                !hasInputs,
                new List<SDPAudioVideoMediaFormat>
                {
                    new SDPAudioVideoMediaFormat(
                        SDPWellKnownMediaFormatsEnum.PCMU)
                }));
            peer.OnRtpPacketReceived += (IPEndPoint endpoint, SDPMediaTypesEnum mediaType, RTPPacket packet) =>
            {
                // Only non-empty audio payloads are counted. The count and timestamp let key-up
                // detect RTP that is newer than the request.
                if (mediaType != SDPMediaTypesEnum.audio || packet.Payload is not { Length: > 0 }) return;
                Interlocked.Increment(ref _remoteMicRtpPackets);
                Interlocked.Exchange(ref _lastRemoteMicRtpAtUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // The endpoint plays the remote microphone into the radio's TX input only while its
                // sink is resumed, as it is when RTP carries the transmission.
                windowsAudio.GotAudioRtp(endpoint, packet.Header.SyncSource, packet.Header.SequenceNumber, packet.Header.Timestamp,
                    packet.Header.PayloadType, packet.Header.MarkerBit == 1, packet.Payload);
            };
            if (hasInputs) peer.OnAudioFormatsNegotiated += formats =>
            {
                if (formats.Count == 0) return;
                windowsAudio.SetAudioSourceFormat(formats[0]);
                windowsAudio.SetAudioSinkFormat(formats[0]);
            };
            peer.onicecandidateerror += (candidate, error) => Log?.Invoke("TURN candidate error: " + error);
            peer.onicegatheringstatechange += state => Log?.Invoke("TURN candidate gathering: " + state);
            peer.oniceconnectionstatechange += state => SetState("TURN relay: " + state);
            // The peer and endpoint captured here travel with the event, so events from a replaced
            // peer can be ignored. The task is not awaited; its exceptions are caught inside.
            peer.onconnectionstatechange += state => _ = OnConnectionStateAsync(state, peer, windowsAudio);
            peer.ondatachannel += channel => AttachDataChannel(channel);
            peer.onicecandidate += candidate => QueueLocalIceCandidate(candidate);

            // Order matters: remote description first, then the queued candidates that need it,
            // then the answer and local description.
            peer.setRemoteDescription(offer);
            foreach (var remote in _pendingRemoteIce)
                peer.addIceCandidate(remote);
            _pendingRemoteIce.Clear();
            var answer = peer.createAnswer();
            await peer.setLocalDescription(answer);

            // The answer is sent before the flush so the remote side gets it ahead of any
            // candidate. If this send throws, `_answerSignalSent` stays false and candidates keep
            // buffering.
            await _api.SendSignalAsync(
                _sessionKey,
                "answer",
                new { type = "answer", sdp = answer.sdp },
                cancellationToken);
            await FlushEarlyLocalIceAsync(cancellationToken);
            // Not awaited; only logs or sets state after up to 7 seconds.
            _ = VerifyLocalRelayCandidateAsync(peer);
            SetState("Encrypted Windows radio audio answer sent; waiting for ICE");
        }
        finally
        {
            _peerLock.Release();
        }
    }

    private async Task OnConnectionStateAsync(RTCPeerConnectionState state, RTCPeerConnection peer, WindowsAudioEndPoint audio)
    {
        try
        {
            // Events from a peer that is no longer current are ignored.
            if (!ReferenceEquals(peer, _peer)) return;
            if (state == RTCPeerConnectionState.connected)
            {
                // The endpoint starts once per peer, and its sink is then paused so the radio's
                // transmit input stays silent until PTT resumes it.
                if (!_started)
                {
                    await audio.Start();
                    await audio.PauseAudioSink();
                    _started = true;
                }
                SetState("Encrypted TURN audio connected");
                // Readiness is re-announced every time the connection reaches connected.
                AnnounceTxReady();
            }
            else if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
            {
                SetState(state == RTCPeerConnectionState.failed
                    ? "Audio relay failed; reconnecting"
                    : "Audio relay closed");
            }
            else
            {
                SetState("Audio relay: " + state);
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke("Audio state: " + ex.Message);
        }
    }

    /// <summary>
    /// Routes channels by label; channels with other labels get no handlers.
    /// </summary>
    private void AttachDataChannel(RTCDataChannel channel)
    {
        if (channel.label == "hrl-ptt")
        {
            _pttChannel = channel;
            channel.onopen += () =>
            {
                Log?.Invoke("Fast PTT control channel ready.");
                // Readiness is announced on open because SendJson drops anything sent while the
                // PTT channel is not open.
                AnnounceTxReady();
            };
            channel.onmessage += (RTCDataChannel sourceChannel, DataChannelPayloadProtocols protocol, byte[] data) =>
            {
                if (protocol is DataChannelPayloadProtocols.WebRTC_String or DataChannelPayloadProtocols.WebRTC_String_Empty)
                    _ = HandlePttMessageAsync(System.Text.Encoding.UTF8.GetString(data));
            };
            channel.onclose += () =>
            {
                // The reference check stops an old channel's close from clearing a newer channel.
                if (ReferenceEquals(_pttChannel, channel)) _pttChannel = null;
            };
            return;
        }

        if (channel.label == "hrl-radio-command")
        {
            _commandChannel = channel;
            channel.onopen += () => Log?.Invoke("Reliable radio command channel ready.");
            channel.onmessage += (RTCDataChannel sourceChannel, DataChannelPayloadProtocols protocol, byte[] data) =>
            {
                if (protocol is DataChannelPayloadProtocols.WebRTC_String or DataChannelPayloadProtocols.WebRTC_String_Empty)
                    _ = HandleReliableCommandAsync(System.Text.Encoding.UTF8.GetString(data), channel);
            };
            channel.onclose += () =>
            {
                if (ReferenceEquals(_commandChannel, channel)) _commandChannel = null;
            };
            return;
        }

        if (channel.label == "hrl-tx-pcm")
        {
            channel.onopen += () => Log?.Invoke("Low-latency microphone PCM channel ready.");
            channel.onmessage += (RTCDataChannel sourceChannel, DataChannelPayloadProtocols protocol, byte[] data) =>
            {
                // Only binary payloads are handled. An accepted packet peaking above -75 dB while
                // not on the RTP path pauses the sink, so PCM alone drives the radio. For example,
                // -40 dB pauses the sink; -80 dB leaves it as it is.
                if (protocol is not (DataChannelPayloadProtocols.WebRTC_Binary_Partial or DataChannelPayloadProtocols.WebRTC_Binary))
                    return;
                if (_pcmOutput.AcceptPacket(data) && _pcmOutput.PeakDb > -75 && !_usingRtpTransmit)
                    _audio?.PauseAudioSink();
            };
        }
    }

    /// <summary>
    /// Any failure, including bad JSON or a refused key-up, releases PTT and sends a negative
    /// ptt-ack with the exception message.
    /// </summary>
    private async Task HandlePttMessageAsync(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var type = ReadString(root, "type");
            if (type == "tx-ready-query")
            {
                AnnounceTxReady();
                return;
            }
            if (type == "rx-health-query")
            {
                SendJson(_pttChannel, new
                {
                    type = "rx-health",
                    radioReader = _started,
                    radioName = "FT-710 USB receiver",
                    audioState = _started ? "live" : "waiting",
                    sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                return;
            }
            if (type == "freq")
            {
                // A frequency value that cannot be read as a long is ignored with no reply.
                if (TryReadLong(root, "value", out var hz))
                    await _rig.SetFrequencyAsync(hz);
                return;
            }
            if (type == "mode")
            {
                await _rig.SetModeAsync(ReadString(root, "value"));
                return;
            }
            if (type != "ptt") return;

            // true, nonzero numbers, "1", "true" or "on" key the radio. Anything else, including a
            // missing value, releases it.
            var on = ReadBooleanValue(root, "value");
            if (on) await KeyWithFreshAudioAsync();
            else await ReleasePttAsync();
        }
        catch (Exception ex)
        {
            // A release failure is swallowed so the failure ack still goes out. After a successful
            // release, the client sees the release ack followed by this one.
            try { await ReleasePttAsync(); } catch { }
            SendJson(_pttChannel, new { type = "ptt-ack", ok = false, reason = ex.Message, sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            Log?.Invoke("PTT: " + ex.Message);
        }
    }

    private async Task KeyWithFreshAudioAsync()
    {
        // Both the relay and the CAT port must be connected before any audio path is opened.
        if (!IsRelayConnected)
            throw new InvalidOperationException("The encrypted TURN audio relay is not connected.");
        if (!_rig.IsConnected)
            throw new InvalidOperationException("The FT-710 CAT port is not connected.");

        // Snapshots are taken before the gate opens and the sink resumes. A frame counts as fresh
        // only if its counter rose and its timestamp is at or after this start.
        var startedAt = DateTimeOffset.UtcNow;
        var startedAtUnixMs = startedAt.ToUnixTimeMilliseconds();
        var startingPcmPackets = _pcmOutput.PacketCount;
        var startingRtpPackets = Interlocked.Read(ref _remoteMicRtpPackets);
        _pcmOutput.SetGate(true);
        if (_audio is not null)
            await _audio.ResumeAudioSink();

        // Polls every 20 ms for up to 1600 ms, about 80 checks.
        var deadline = startedAt.AddMilliseconds(1600);
        var pcmFresh = false;
        var rtpFresh = false;
        while (DateTimeOffset.UtcNow < deadline)
        {
            pcmFresh = _pcmOutput.PacketCount > startingPcmPackets && _pcmOutput.LastFrameAt >= startedAt;
            rtpFresh = Interlocked.Read(ref _remoteMicRtpPackets) > startingRtpPackets &&
                Interlocked.Read(ref _lastRemoteMicRtpAtUnixMs) >= startedAtUnixMs;
            if (pcmFresh || rtpFresh) break;
            await Task.Delay(20);
        }

        // RTP may arrive before the PCM datachannel; a short grace period lets PCM be preferred.
        if (rtpFresh && !pcmFresh)
        {
            // Waits up to 140 ms more for PCM. For example, RTP at 300 ms and PCM at 380 ms
            // results in PCM being chosen.
            var pcmGraceDeadline = DateTimeOffset.UtcNow.AddMilliseconds(140);
            while (DateTimeOffset.UtcNow < pcmGraceDeadline)
            {
                pcmFresh = _pcmOutput.PacketCount > startingPcmPackets && _pcmOutput.LastFrameAt >= startedAt;
                if (pcmFresh) break;
                await Task.Delay(20);
            }
        }

        // If neither path delivered, both are closed again and the rig is never keyed.
        if (!pcmFresh && !rtpFresh)
        {
            _pcmOutput.SetGate(false);
            if (_audio is not null) await _audio.PauseAudioSink();
            throw new InvalidOperationException("No fresh remote microphone frames reached Station Bridge; the FT-710 was not keyed.");
        }

        // From here on, exactly one path stays open for the rest of the transmission.
        _usingRtpTransmit = !pcmFresh;
        if (pcmFresh)
        {
            // Once the PCM datachannel delivers a fresh browser microphone frame it is the actual
            // transmit path. Do not let an additional/delayed RTP packet reopen the WebRTC audio sink
            // underneath the FT-710 modulator.
            if (_audio is not null) await _audio.PauseAudioSink();
        }
        else
        {
            // Only RTP is carrying this transmission: close the PCM gate and keep the WebRTC sink open.
            _pcmOutput.SetGate(false);
        }
        // The rig is prepared for USB transmit and keyed only after the audio path is settled.
        await _rig.PrepareUsbTransmitAsync();
        await _rig.SetPttAsync(true);

        // Cancelling the previous watchdog leaves only the latest key-up's timer able to release.
        _pttWatchdog?.Cancel();
        _pttWatchdog?.Dispose();
        _pttWatchdog = new CancellationTokenSource();
        _ = PttWatchdogAsync(_pttWatchdog.Token);
        SendJson(_pttChannel, new
        {
            type = "ptt-ack",
            ok = true,
            transmitPath = pcmFresh ? "pcm" : "webrtc-rtp",
            pcmPackets = _pcmOutput.PacketCount,
            rtpPackets = Interlocked.Read(ref _remoteMicRtpPackets),
            pcmPeakDb = _pcmOutput.PeakDb,
            pcmReady = _pcmOutput.IsReady,
            usbAudio = true,
            sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Cancels the watchdog, closes both audio paths, and then unkeys the rig if CAT is connected.
    /// The release ack is sent either way.
    /// </summary>
    private async Task ReleasePttAsync()
    {
        _pttWatchdog?.Cancel();
        _usingRtpTransmit = false;
        _pcmOutput.SetGate(false);
        if (_audio is not null) await _audio.PauseAudioSink();
        if (_rig.IsConnected) await _rig.SetPttAsync(false);
        SendJson(_pttChannel, new { type = "ptt-ack", ok = false, reason = "release", sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>
    /// Releases after 45 seconds unless cancelled; cancellation ends quietly through
    /// OperationCanceledException.
    /// </summary>
    private async Task PttWatchdogAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(45), cancellationToken);
            await ReleasePttAsync();
            Log?.Invoke("Safety watchdog released FT-710 PTT after 45 seconds.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log?.Invoke("Safety watchdog could not release FT-710 PTT: " + ex.Message); }
    }

    /// <summary>
    /// The id is read before dispatch so later failures echo it. Parse failures reply with an empty
    /// id, and messages of other types get no reply.
    /// </summary>
    private async Task HandleReliableCommandAsync(string raw, RTCDataChannel channel)
    {
        string id = string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (ReadString(root, "type") != "radio-command") return;
            id = ReadString(root, "id");
            var command = ReadString(root, "command");
            // A missing payload becomes a default JsonElement, which the readers treat as absent
            // because they require an Object kind.
            var payload = root.TryGetProperty("payload", out var p) ? p : default;
            object result = command switch
            {
                "set-frequency" => await SetFrequencyResultAsync(payload),
                "set-mode" => await SetModeResultAsync(payload),
                "tuner" => await TuneResultAsync(),
                "prearm-tx" => await PrearmResultAsync(),
                "ft710-voice" => await VoiceResultAsync(payload),
                "saved-audio-stop" => await StopSavedAudioResultAsync(),
                "cw-send" => await CwSendResultAsync(payload),
                "cw-speed" => await CwSpeedResultAsync(payload),
                "cw-stop" => await CwStopResultAsync(),
                _ => throw new InvalidOperationException("Unsupported reliable radio command: " + command)
            };
            SendJson(channel, new { type = "command-result", id, ok = true, result, sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        }
        catch (Exception ex)
        {
            SendJson(channel, new { type = "command-result", id, ok = false, error = ex.Message, sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        }
    }

    private async Task<object> SetFrequencyResultAsync(JsonElement payload)
    {
        // Accepts "frequencyHz" or "value" as a number or a numeric string, so "14074000" works.
        if (!TryReadLong(payload, "frequencyHz", out var hz) && !TryReadLong(payload, "value", out hz)) throw new InvalidOperationException("Invalid frequency.");
        await _rig.SetFrequencyAsync(hz);
        return new { frequencyHz = hz, ok = true };
    }

    private async Task<object> CwSendResultAsync(JsonElement payload)
    {
        var text = ReadString(payload, "text");
        try
        {
            var result = await _rig.SendCwAsync(
                text,
                TryReadLong(payload, "wpm", out var wpm) ? (int)wpm : 0);
            Log?.Invoke($"CW sent to the radio keyer: {Ft710Controller.CleanCwText(text).Trim()} ({result} chars).");
            return new { characters = result, ok = true };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log?.Invoke("CW refused: " + ex.Message);
            throw;
        }
    }

    private async Task<object> CwSpeedResultAsync(JsonElement payload)
    {
        if (!TryReadLong(payload, "wpm", out var wpm)) throw new InvalidOperationException("Invalid CW speed.");
        await _rig.SetCwSpeedAsync((int)wpm);
        // The reported wpm is clamped to 4–60 (80 reports 60), while the unclamped value is what
        // is passed to the controller.
        return new { wpm = Math.Clamp((int)wpm, 4, 60), ok = true };
    }

    private async Task<object> CwStopResultAsync()
    {
        await _rig.StopCwAsync();
        return new { ok = true };
    }

    private async Task<object> SetModeResultAsync(JsonElement payload)
    {
        // Prefers "mode", then "value", then an empty string.
        var mode = ReadString(payload, "mode", ReadString(payload, "value"));
        await _rig.SetModeAsync(mode);
        return new { mode, ok = true };
    }

    private async Task<object> TuneResultAsync()
    {
        await _rig.TuneAntennaAsync();
        return new { completed = true, ok = true };
    }

    private async Task<object> PrearmResultAsync()
    {
        await _rig.PrepareUsbTransmitAsync();
        return new { relayReady = IsRelayConnected, pcmReady = _pcmOutput.IsReady, ok = true };
    }

    private async Task<object> StopSavedAudioResultAsync()
    {
        await ReleasePttAsync();
        return new { ptt = false, relayReady = IsRelayConnected, pcmReady = _pcmOutput.IsReady };
    }

    private async Task<object> VoiceResultAsync(JsonElement payload)
    {
        var action = ReadString(payload, "action");
        // The slot defaults to 1 unless the payload holds an integer slot that fits an Int32.
        var slot = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("slot", out var s) &&
            s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n) ? n : 1;
        await _rig.ControlVoiceAsync(action, slot);
        return new { message = $"FT-710 voice command {action} completed for slot {slot}." };
    }

    /// <summary>
    /// Sends a meter snapshot on the PTT channel, or nothing if it is not open. A frequency of zero
    /// or less is serialized as null.
    /// </summary>
    public void SendMeter()
    {
        var state = _rig.State;
        SendJson(_pttChannel, new
        {
            type = "meter",
            ptt = state.Ptt,
            frequencyHz = state.FrequencyHz <= 0 ? (long?)null : state.FrequencyHz,
            band = state.Band,
            mode = state.Mode,
            radioName = _rig.Radio.Name,
            txRaw = state.TxRaw,
            txLevel = state.TxLevel,
            rxRaw = state.RxRaw,
            rxLevel = state.RxLevel,
            lastResponseAt = state.LastResponse?.ToUnixTimeMilliseconds(),
            sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    private void AnnounceTxReady()
    {
        // "ready" requires both a connected relay and a ready PCM output.
        SendJson(_pttChannel, new
        {
            type = "tx-ready",
            ready = IsRelayConnected && _pcmOutput.IsReady,
            signedAudioSession = true,
            relayReady = IsRelayConnected,
            relayHost = "turn.relay.example",
            rigReady = _rig.IsConnected,
            visibleLocalReceiver = _pcmOutput.IsReady,
            fastPttReady = _pcmOutput.IsReady,
            pcmPackets = _pcmOutput.PacketCount,
            rtpPackets = Interlocked.Read(ref _remoteMicRtpPackets),
            pcmPeakDb = _pcmOutput.PeakDb,
            usbAudio = _pcmOutput.IsReady,
            sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    private void QueueLocalIceCandidate(RTCIceCandidate candidate)
    {
        // Empty candidates are dropped. The prefix is added when missing, so "1 1 udp ..." becomes
        // "candidate:1 1 udp ...". A blank sdpMid becomes "0".
        var value = candidate.candidate?.Trim() ?? string.Empty;
        if (value.Length == 0) return;

        var normalized = value.StartsWith("candidate:", StringComparison.OrdinalIgnoreCase) ? value : "candidate:" + value;
        var signal = new LocalIceSignal(
            normalized,
            string.IsNullOrWhiteSpace(candidate.sdpMid) ? "0" : candidate.sdpMid,
            candidate.sdpMLineIndex,
            candidate.usernameFragment ?? string.Empty,
            candidate.type == RTCIceCandidateType.relay || normalized.Contains(" typ relay", StringComparison.OrdinalIgnoreCase));

        // The decision is made under the lock, but the network send happens outside it and is not
        // awaited or cancellable.
        var sendNow = false;
        lock (_localIceLock)
        {
            if (_answerSignalSent)
            {
                sendNow = true;
            }
            else
            {
                _earlyLocalIce.Add(signal);
            }
        }

        if (sendNow)
            _ = SendIceAsync(signal, CancellationToken.None);
    }

    private async Task FlushEarlyLocalIceAsync(CancellationToken cancellationToken)
    {
        List<LocalIceSignal> early;
        lock (_localIceLock)
        {
            // Setting the flag and taking the snapshot in one lock means a concurrent candidate
            // either lands in the snapshot or is sent directly, and is never lost. Candidates go
            // out one by one in gathering order.
            _answerSignalSent = true;
            early = _earlyLocalIce.ToList();
            _earlyLocalIce.Clear();
        }

        foreach (var candidate in early)
            await SendIceAsync(candidate, cancellationToken);
    }

    private async Task VerifyLocalRelayCandidateAsync(RTCPeerConnection peer)
    {
        Task<bool>? candidateTask;
        // After close there is no pending task, so no check runs.
        lock (_localIceLock) candidateTask = _firstRelayCandidate?.Task;
        if (candidateTask is null) return;

        var completed = await Task.WhenAny(candidateTask, Task.Delay(TimeSpan.FromSeconds(7)));
        // The outcome is ignored if the peer was replaced during the wait.
        if (!ReferenceEquals(peer, _peer)) return;

        if (ReferenceEquals(completed, candidateTask) && candidateTask.IsCompletedSuccessfully)
        {
            Log?.Invoke("TURN relay candidate delivered to Remote Rig.");
        }
        else
        {
            SetState("TURN allocation produced no relay candidate; checking UDP, TCP and TLS fallbacks");
        }
    }

    private async Task SendIceAsync(LocalIceSignal candidate, CancellationToken cancellationToken)
    {
        // Without a session key the candidate is silently dropped.
        if (string.IsNullOrWhiteSpace(_sessionKey)) return;
        try
        {
            await _api.SendSignalAsync(
                _sessionKey,
                "ice",
                new
                {
                    candidate = candidate.Candidate,
                    sdpMid = candidate.SdpMid,
                    sdpMLineIndex = candidate.SdpMLineIndex,
                    usernameFragment = candidate.UsernameFragment
                },
                cancellationToken);
            // Only relay candidates that were sent successfully complete the check; TrySetResult
            // ignores repeats.
            if (candidate.IsRelay)
            {
                lock (_localIceLock) _firstRelayCandidate?.TrySetResult(true);
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke("ICE signal: " + ex.Message);
        }
    }

    private Task AddRemoteIceAsync(JsonElement payload)
    {
        var candidate = new RTCIceCandidateInit
        {
            candidate = ReadString(payload, "candidate"),
            sdpMid = ReadString(payload, "sdpMid"),
            sdpMLineIndex = payload.TryGetProperty("sdpMLineIndex", out var i) && i.TryGetUInt16(out var value) ? value : (ushort)0,
            usernameFragment = ReadString(payload, "usernameFragment")
        };
        if (string.IsNullOrWhiteSpace(candidate.candidate)) return Task.CompletedTask;
        // A candidate is applied immediately only once a remote description exists; otherwise it
        // waits for the next AcceptOfferAsync.
        if (_peer?.remoteDescription is not null) _peer.addIceCandidate(candidate);
        else _pendingRemoteIce.Add(candidate);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unkeys first, optionally sends a hangup, clears state, then closes the peer and audio.
    /// Errors are swallowed so teardown always continues. Signal handling and disposal pass false.
    /// </summary>
    public async Task ClosePeerAsync(bool sendHangup = true)
    {
        _pttWatchdog?.Cancel();
        _usingRtpTransmit = false;
        _pcmOutput.SetGate(false);
        try { if (_rig.IsConnected) await _rig.SetPttAsync(false); } catch { }
        if (sendHangup && !string.IsNullOrWhiteSpace(_sessionKey))
        {
            try { await _api.SendSignalAsync(_sessionKey, "hangup", new { }, CancellationToken.None); }
            catch { }
        }

        var audio = _audio;
        _audio = null;
        _pttChannel = null;
        _commandChannel = null;
        _started = false;
        lock (_localIceLock)
        {
            _earlyLocalIce.Clear();
            _answerSignalSent = false;
            _firstRelayCandidate = null;
        }

        try { _peer?.Close("Station Bridge reset"); } catch { }
        _peer?.Dispose();
        _peer = null;
        if (audio is not null)
        {
            try { await audio.Close(); } catch { }
        }
    }

    /// <summary>
    /// Updates State, raises StateChanged and logs the same text.
    /// </summary>
    private void SetState(string value)
    {
        State = value;
        StateChanged?.Invoke(value);
        Log?.Invoke(value);
    }

    private static void SendJson(RTCDataChannel? channel, object value)
    {
        // Messages are silently dropped when the channel is null or not open.
        if (channel?.readyState != RTCDataChannelState.open) return;
        channel.send(JsonSerializer.Serialize(value));
    }

    private static string ReadString(JsonElement element, string name, string fallback = "")
    {
        // A non-object element or a non-string value returns the fallback.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;
    }

    private static bool TryReadLong(JsonElement element, string name, out long result)
    {
        result = default;
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return false;
        // Accepts numbers that fit an Int64, or strings that parse as a long; 14.5 fails.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out result))
            return true;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out result);
    }

    private static bool ReadBooleanValue(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return false;
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean();
        // Numbers are true when nonzero. Strings "1", "true" or "on" (case-insensitive) are true,
        // and anything else is false.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)) return n != 0;
        var text = value.ToString();
        return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask DisposeAsync()
    {
        await ClosePeerAsync(sendHangup: false);
        _pcmOutput.Dispose();
        _peerLock.Dispose();
    }

    private sealed record LocalIceSignal(string Candidate, string SdpMid, ushort SdpMLineIndex, string UsernameFragment, bool IsRelay);
}
