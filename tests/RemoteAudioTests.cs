/*
 * Runs the bridge engine's remote-operator and live-listener paths end to end without the window.
 * Each test starts a simulated radio and a StationBridgeEngine signed in with its own account,
 * then plays the browser. OpenSessionAsync opens a remote audio session on the service, posts an
 * offer, polls until the bridge's ICE candidate arrives and builds a RemotePeer aimed at that
 * candidate. The peer then opens channels by label, sends JSON text or binary frames and waits for
 * typed replies, while radio state is read straight from the simulator. The last test checks
 * PcmResampler on its own.
 */
using System.Text.Json;
using DorviVel.StationBridge.Services;
using RadioSimulator;

namespace DorviVel.StationBridge.Tests;

/// <summary>
/// The remote audio session, fast PTT and reliable radio commands, through StationBridgeEngine as the
/// window starts it, the service stand-in, the simulated radio and the WebRTC stand-in's transport.
/// </summary>
public sealed class RemoteAudioTests
{
    /// <summary>
    /// Every call carries the account's callsign and password, so the session belongs to the
    /// station that StartAsync signed in with the same account.
    /// </summary>
    private static async Task<RemotePeer> OpenSessionAsync(int account)
    {
        var key = (await Service.CallAsync("remote-audio-open", null, account)).GetProperty("sessionKey").GetString();
        await Service.CallAsync("remote-signal-send",
            new { sessionKey = key, signalType = "offer", payload = new { type = "offer", sdp = RemotePeer.OfferSdp } }, account);
        var signals = await Service.EventuallyAsync(async () =>
        {
            var poll = await Service.CallAsync("remote-signal-poll", new { sessionKey = key, afterId = 0 }, account);
            var list = poll.GetProperty("signals").EnumerateArray().ToList();
            // Returning null keeps EventuallyAsync polling until an ice signal is present. Each
            // poll returns the whole list from id 0, so the answer stays at index 0.
            return list.Any(s => s.GetProperty("type").GetString() == "ice") ? list : null;
        });
        // The browser must see the answer before any candidate.
        Assert.Equal("answer", signals[0].GetProperty("type").GetString());
        Assert.Contains("m=audio", signals[0].GetProperty("payload").GetProperty("sdp").GetString());
        var ice = signals.First(s => s.GetProperty("type").GetString() == "ice").GetProperty("payload");
        // Only the first candidate is used; RemotePeer takes the address and port from it.
        return new RemotePeer(ice.GetProperty("candidate").GetString()!);
    }

    /// <summary>
    /// Starts the engine the way the window does, with settings aimed at the simulator's port and a
    /// fresh bridge token. The caller disposes both, the engine asynchronously.
    /// </summary>
    private static async Task<(SimulatedRadio Radio, StationBridgeEngine Engine)> StartAsync(int account)
    {
        var radio = SimulatedRadio.Start("yaesu");
        var engine = new StationBridgeEngine();
        await engine.StartAsync(Service.Settings(await Service.ApiUrlAsync(), radio.PortPath), await Service.SignInAsync(account));
        return (radio, engine);
    }

    private static bool Ok(JsonElement message) => message.GetProperty("ok").GetBoolean();

    [Fact]
    public async Task RemoteKeysTheRadioOnlyOnFreshMicrophoneFrames()
    {
        var (radio, engine) = await StartAsync(1);
        using var _ = radio;
        await using var __ = engine;
        using var remote = await OpenSessionAsync(1);
        remote.Open("hrl-ptt");
        remote.Open("hrl-tx-pcm");
        // The test waits for tx-ready so the first key request below is judged only on whether
        // microphone frames have arrived.
        await remote.NextAsync("hrl-ptt", "tx-ready");

        remote.Text("hrl-ptt", new { type = "ptt", value = true });
        // No frames have been sent yet, so keying must be refused and the radio must stay unkeyed.
        Assert.False(Ok(await remote.NextAsync("hrl-ptt", "ptt-ack")));
        Assert.False(radio.Ptt);

        using var frames = new CancellationTokenSource();
        // Sends one 20 ms tone frame about every 20 ms, matching the frame length, so the bridge
        // keeps receiving recent audio until cancelled.
        var sending = Task.Run(async () =>
        {
            while (!frames.IsCancellationRequested)
            {
                remote.Binary("hrl-tx-pcm", RemotePeer.ToneFrame());
                await Task.Delay(20);
            }
        });
        // Counting the acks first makes NextAsync wait for the next one. With the earlier refusal
        // counted, acks is 1 and the second ptt-ack is returned.
        var acks = remote.Messages("hrl-ptt", "ptt-ack").Count;
        remote.Text("hrl-ptt", new { type = "ptt", value = true });
        var keyed = await remote.NextAsync("hrl-ptt", "ptt-ack", acks);
        Assert.True(Ok(keyed));
        Assert.Equal("pcm", keyed.GetProperty("transmitPath").GetString());
        // The ack can arrive before the simulator sees PTT, so the radio is polled.
        await Service.EventuallyAsync(() => Task.FromResult(radio.Ptt ? "keyed" : null));

        acks = remote.Messages("hrl-ptt", "ptt-ack").Count;
        remote.Text("hrl-ptt", new { type = "ptt", value = false });
        Assert.Equal("release", (await remote.NextAsync("hrl-ptt", "ptt-ack", acks)).GetProperty("reason").GetString());
        await Service.EventuallyAsync(() => Task.FromResult(radio.Ptt ? null : "unkeyed"));

        // A heartbeat holding a key-down and then a disconnect leaves the radio unkeyed, even with
        // fresh frames arriving.
        await StationBridgeEngineTests.QueueAsync(1, "ptt", "1");
        // Queues a key-down and then a disconnect through the heartbeat path that
        // StationBridgeEngineTests provides, both for account 1.
        var disconnect = await StationBridgeEngineTests.QueueAsync(1, "disconnect", "");
        Assert.True((await StationBridgeEngineTests.ResultAsync(1, disconnect)).GetProperty("success").GetBoolean());
        // Frames keep flowing during this second, so a key-down that got through would show before
        // the check.
        await Task.Delay(1000);
        Assert.False(radio.Ptt);
        frames.Cancel();
        // Awaiting the sender ensures no frame is sent after the peer is disposed.
        await sending;

        // The meter stream runs every 150 ms on the PTT channel and carries the radio's frequency.
        var meters = remote.Messages("hrl-ptt", "meter");
        // At least five meters give at least four gaps to average. The 100 to 300 ms range leaves
        // room for jitter around 150 ms.
        Assert.True(meters.Count >= 5);
        // Gaps between consecutive arrival times; arrivals at 0, 150 and 310 ms give 150 and 160,
        // averaging 155.
        var gaps = meters.Zip(meters.Skip(1), (a, b) => (b.At - a.At).TotalMilliseconds).ToList();
        Assert.InRange(gaps.Average(), 100, 300);
        // The newest meter must carry the radio's current frequency.
        Assert.Equal(radio.FrequencyHz, meters[^1].Message.GetProperty("frequencyHz").GetInt64());
    }

    [Fact]
    public async Task ReliableCommandsChangeTheRadioAndUnknownOnesAreRefused()
    {
        var (radio, engine) = await StartAsync(2);
        using var _ = radio;
        await using var __ = engine;
        using var remote = await OpenSessionAsync(2);
        remote.Open("hrl-radio-command");

        remote.Text("hrl-radio-command", new { type = "radio-command", id = "1", command = "set-frequency", payload = new { frequencyHz = 7_074_000 } });
        var result = await remote.NextAsync("hrl-radio-command", "command-result");
        Assert.True(Ok(result));
        // The result echoes the request id, so replies can be matched to commands.
        Assert.Equal("1", result.GetProperty("id").GetString());
        await Service.EventuallyAsync(() => Task.FromResult(radio.FrequencyHz == 7_074_000 ? "tuned" : null));

        remote.Text("hrl-radio-command", new { type = "radio-command", id = "2", command = "warp-drive" });
        // Passing after 1 skips the first command-result and waits for the second.
        var refused = await remote.NextAsync("hrl-radio-command", "command-result", 1);
        Assert.False(Ok(refused));
        Assert.Contains("warp-drive", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task LiveRadioSharesTheFrequencyAndAnswersAListener()
    {
        var (radio, engine) = await StartAsync(3);
        using var _ = radio;
        await using var __ = engine;
        // The spec's URL must end in its slug, which the listener calls below use to find the
        // broadcast.
        var spec = await engine.Live.StartAsync(-1, string.Empty);
        Assert.EndsWith(spec.Slug, spec.Url);

        var broadcast = await Service.EventuallyAsync(async () =>
        {
            var live = (await Service.CallAsync("live-get", new { slug = spec.Slug })).GetProperty("broadcast");
            // The probe returns a nullable element so null keeps polling until the frequency field
            // holds a number.
            return live.GetProperty("frequencyHz").ValueKind == JsonValueKind.Number ? (JsonElement?)live : null;
        });
        Assert.Equal(radio.FrequencyHz, broadcast!.Value.GetProperty("frequencyHz").GetInt64());

        // A listener joins with no account, gets a viewer token and sends the same offer the
        // remote operator uses.
        var viewer = (await Service.CallAsync("live-join", new { slug = spec.Slug })).GetProperty("viewerToken").GetString();
        await Service.CallAsync("viewer-signal-send",
            new { slug = spec.Slug, viewerToken = viewer, signalType = "offer", payload = new { type = "offer", sdp = RemotePeer.OfferSdp } });
        var answer = await Service.EventuallyAsync(async () =>
        {
            var poll = await Service.CallAsync("viewer-signal-poll", new { slug = spec.Slug, viewerToken = viewer, afterId = 0 });
            return poll.GetProperty("signals").EnumerateArray().Cast<JsonElement?>()
                .FirstOrDefault(s => s!.Value.GetProperty("type").GetString() == "answer");
        });
        Assert.Contains("m=audio", answer!.Value.GetProperty("payload").GetProperty("sdp").GetString());

        // After StopAsync returns, the broadcast must already read inactive; there is no polling.
        await engine.Live.StopAsync();
        var ended = await Service.CallAsync("live-get", new { slug = spec.Slug });
        Assert.False(ended.GetProperty("broadcast").GetProperty("active").GetBoolean());
    }

    [Fact]
    public void ResamplerScalesLengthAndInterpolates()
    {
        // Going from 8 kHz to 16 kHz doubles the length and inserts midpoints, so 0, 100 gives 0,
        // 50, 100. The last input has no successor, so 300 is repeated.
        Assert.Equal(new short[] { 0, 50, 100, 150, 200, 250, 300, 300 }, PcmResampler.Resample([0, 100, 200, 300], 8000, 16000));
        // Going from 16 kHz to 8 kHz halves the length, keeping every second sample: 0, 20, 40,
        // 60.
        Assert.Equal(new short[] { 0, 20, 40, 60 }, PcmResampler.Resample([0, 10, 20, 30, 40, 50, 60, 70], 16000, 8000));
    }
}
