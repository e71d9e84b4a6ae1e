/*
 * Checks that commands queued on the service travel through a running StationBridgeEngine to a
 * simulated Yaesu radio and that each comes back with a result. The test queues five commands for
 * account 4 and polls for each result by id. It then checks the radio's frequency, mode and voice
 * slot, and the state the service reports afterwards. The two helpers are internal static, so
 * other test classes can use them.
 */
using System.Text.Json;
using DorviVel.StationBridge.Services;
using RadioSimulator;

namespace DorviVel.StationBridge.Tests;

/// <summary>Commands from the service's heartbeat and telemetry, through StationBridgeEngine.</summary>
public sealed class StationBridgeEngineTests
{
    internal static async Task<JsonElement> ResultAsync(int account, long id) =>
        (await Service.EventuallyAsync(async () =>
        {
            // A result that is not a JSON object maps to null, and the helper unwraps the value it
            // finally gets.
            var result = (await Service.CallAsync("remote-command-result", new { id }, account)).GetProperty("result");
            return result.ValueKind == JsonValueKind.Object ? (JsonElement?)result : null;
        }))!.Value;

    /// <summary>
    /// Returns the id the service gives the queued command, which ResultAsync then looks up.
    /// </summary>
    internal static async Task<long> QueueAsync(int account, string type, string value) =>
        (await Service.CallAsync("remote-command-queue", new { commandType = type, commandValue = value }, account)).GetProperty("id").GetInt64();

    [Fact]
    public async Task HeartbeatCommandsReachTheRadioAndAreAcknowledged()
    {
        using var radio = SimulatedRadio.Start("yaesu");
        await using var engine = new StationBridgeEngine();
        await engine.StartAsync(Service.Settings(await Service.ApiUrlAsync(), radio.PortPath), await Service.SignInAsync(4));

        // The five commands cover a frequency, a mode type written with different case and
        // separators, a voice payload, an unknown type and a frequency outside the bands.
        var frequency = await QueueAsync(4, "set_frequency", "7074000");
        var mode = await QueueAsync(4, "Set-Mode", "DATA-USB");
        var voice = await QueueAsync(4, "ft710_voice", "HRL_FT710_VOICE_V1:{\"action\":\"play\",\"slot\":2}");
        var unknown = await QueueAsync(4, "launch", "now");
        var outOfBand = await QueueAsync(4, "set_frequency", "15000000");

        // Only the first three must succeed; the unknown type is checked by its message alone.
        foreach (var id in new[] { frequency, mode, voice })
            Assert.True((await ResultAsync(4, id)).GetProperty("success").GetBoolean());
        Assert.Contains("Unknown", (await ResultAsync(4, unknown)).GetProperty("message").GetString());
        // Band lock is on by default: 15 MHz is outside every amateur band.
        Assert.False((await ResultAsync(4, outOfBand)).GetProperty("success").GetBoolean());
        // The radio reads its port on its own thread, so the last command may land just after its result.
        await Service.EventuallyAsync(() => Task.FromResult(radio.VoiceSlot == 2 ? "played" : null));
        Assert.Equal(7_074_000, radio.FrequencyHz);
        Assert.Equal("C", radio.Mode); // MD0C; is DATA-USB

        // The next heartbeat reports the radio as it now stands.
        var state = await Service.EventuallyAsync(async () =>
        {
            // Keeps asking until the reported frequencyHz is the number 7074000, because an
            // earlier state may still show the old frequency.
            var s = (await Service.CallAsync("remote-state", null, 4)).GetProperty("state");
            return s.ValueKind == JsonValueKind.Object && s.GetProperty("frequencyHz").ValueKind == JsonValueKind.Number
                && s.GetProperty("frequencyHz").GetInt64() == 7_074_000 ? (JsonElement?)s : null;
        }, 15_000);
        Assert.Equal("40m", state!.Value.GetProperty("band").GetString());
        Assert.True(state.Value.GetProperty("bridgeReady").GetBoolean());
    }
}
