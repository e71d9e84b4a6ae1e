/*
 * Each test starts a simulated radio, or for Hamlib lets the controller bring up its own rig
 * daemon, then connects an Ft710Controller, sends commands and checks the controller's State and
 * the simulator's fields. State changes arrive through the controller's polling, not from the call
 * that asked for them. For that reason, checks that follow a command go through WaitUntil rather
 * than asserting at once. ConnectAsync holds the shared setup: configure from the catalog with CAT
 * keying, connect under a 4 s limit, and wait for the first mode and meter readings. Each test
 * disposes what it starts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DorviVel.StationBridge.Models;
using DorviVel.StationBridge.Services;
using RadioSimulator;
using Xunit;

namespace DorviVel.StationBridge.Tests;

/// <summary>
/// Drives Ft710Controller against the stand-in radio (stubs/RadioSimulator) for the serial
/// families and against Hamlib's dummy rig (rigctld -m 1) for Hamlib.
/// </summary>
public sealed class Ft710ControllerTests
{
    /// <summary>
    /// One sequence per serial family. Connect at that family's baud and expect the simulator's
    /// starting 14.074 MHz. Retune to 7.074 MHz in CW and expect band 40m. Key and unkey, tune,
    /// then send CW. Finally try voice playback and a mode that does not exist.
    /// </summary>
    [Theory]
    [InlineData("yaesu", "Yaesu FT-710", 38400)]
    [InlineData("kenwood", "Kenwood TS-890S", 115200)]
    [InlineData("icom", "Icom IC-7300", 115200)]
    public async Task SerialFamilyConnectsSetsKeysAndReadsBack(string family, string radioName, int baud)
    {
        using var sim = SimulatedRadio.Start(family);
        await using var rig = await ConnectAsync(sim, radioName, baud);
        Assert.True(rig.State.Connected);
        Assert.Equal(14_074_000, rig.State.FrequencyHz);
        Assert.NotNull(rig.State.RxLevel);

        await rig.SetFrequencyAsync(7_074_000);
        await rig.SetModeAsync("CW");
        await WaitUntil(() => rig.State.FrequencyHz == 7_074_000 && rig.State.Mode == "CW");
        Assert.Equal(7_074_000, sim.FrequencyHz);
        Assert.Equal("40m", rig.State.Band);

        await rig.SetPttAsync(true);
        await WaitUntil(() => rig.State.Ptt && rig.State.TxRaw > 0);
        Assert.True(sim.Ptt);
        await rig.SetPttAsync(false);
        await WaitUntil(() => !rig.State.Ptt && !sim.Ptt);

        await rig.TuneAntennaAsync();
        // SendCwAsync returns how many characters it sent: 15 for this text. The simulator records
        // the text upper-cased, and the speed of 22 reaches the keyer as well.
        Assert.Equal(15, await rig.SendCwAsync("cq cq de test k", 22));
        await WaitUntil(() => sim.CwText.Contains("CQ CQ DE TEST K") && sim.KeyerSpeed == 22);
        if (family == "kenwood")
        {
            // The second piece waits until the first one's 24 characters are keyed: 4.8 s at 60 wpm.
            var watch = Stopwatch.StartNew();
            Assert.Equal(28, await rig.SendCwAsync("CQ CQ CQ DE W1AW W1AW W1AW K", 60));
            // The bound sits 0.1 s under the 4.8 s in the comment above.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(4.7), $"Second piece sent after {watch.Elapsed}.");
            // The first piece ends at "W1", after 24 characters. The simulator's text shows a
            // space after each piece, so the tail reads "W1 AW K " rather than the text that was
            // sent.
            await WaitUntil(() => sim.CwText.EndsWith("W1AW W1 AW K "));
        }
        // Only the Yaesu family plays voice memories here. The other families must refuse with
        // InvalidOperationException.
        if (family == "yaesu")
        {
            await rig.ControlVoiceAsync("play", 3);
            await WaitUntil(() => sim.VoiceSlot == 3);
        }
        else
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => rig.ControlVoiceAsync("play", 3));
        }
        // The tuner started by TuneAntennaAsync earlier is still reported active at the end.
        Assert.True(sim.TunerActive);
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.SetModeAsync("WARBLE"));
    }

    [Fact]
    public async Task HamlibStartsRigctldAndDrivesTheDummyRig()
    {
        var port = FreeTcpPort();
        await using var rig = new Ft710Controller();
        rig.Configure(RadioCatalog.Find(RadioCatalog.HamlibName), 0, PttMethod.Cat, $"127.0.0.1:{port}", 1);
        // A longer limit than the serial tests' 4 s, since connecting here includes starting the
        // daemon.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            await rig.ConnectAsync(string.Empty, 0, timeout.Token);

        await rig.SetFrequencyAsync(14_074_000);
        await rig.SetModeAsync("DIGU");
        await rig.SetPttAsync(true);
        // "DIGU" reads back as "DATA-USB", and 14.074 MHz is reported as band 20m.
        await WaitUntil(() => rig.State is { Ptt: true, FrequencyHz: 14_074_000, Mode: "DATA-USB", Band: "20m" });
        await rig.SetPttAsync(false);
        await WaitUntil(() => !rig.State.Ptt && rig.State.RxLevel is not null);

        await rig.DisconnectAsync();
        Assert.False(rig.State.Connected);
        // The rigctld the controller started has gone with it, so the port is free again.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }

    /// <summary>
    /// Cases: region 1 refuses 7.25 MHz, region 2 allows it, and region 2 refuses 10.5 MHz.
    /// </summary>
    [Theory]
    [InlineData(1, 7_250_000, false)]
    [InlineData(2, 7_250_000, true)]
    [InlineData(2, 10_500_000, false)]
    public async Task BandLockRefusesOutOfBandFrequenciesForTheRegion(int region, long hz, bool allowed)
    {
        using var sim = SimulatedRadio.Start("yaesu");
        await using var rig = await ConnectAsync(sim, "Yaesu FT-710", 38400);
        rig.BandLock = true;
        rig.ItuRegion = region;
        if (allowed)
        {
            await rig.SetFrequencyAsync(hz);
            await WaitUntil(() => sim.FrequencyHz == hz);
            return;
        }
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.SetFrequencyAsync(hz));
        // The message names the frequency in MHz with six decimals and a point, e.g. 7_250_000
        // gives "7.250000".
        Assert.Contains((hz / 1e6).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture), error.Message);
        // A refused set leaves the radio on its starting frequency.
        Assert.Equal(14_074_000, sim.FrequencyHz);

        // Keying, tuning and CW on a frequency the lock rejects are refused as well.
        rig.BandLock = false;
        // The lock is lifted only to reach the refused frequency, because with the lock on the set
        // itself throws.
        await rig.SetFrequencyAsync(hz);
        await WaitUntil(() => rig.State.FrequencyHz == hz);
        rig.BandLock = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.SetPttAsync(true));
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.TuneAntennaAsync());
        // Speed 0 is passed here; the refusal comes from the frequency check.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.SendCwAsync("TEST", 0));
        Assert.False(sim.Ptt);
    }

    [Fact]
    public async Task TxLimitUnkeysAfterTheLimit()
    {
        using var sim = SimulatedRadio.Start("kenwood");
        await using var rig = await ConnectAsync(sim, "Kenwood TS-890S", 115200);
        var log = new List<string>();
        // Both the handler and the assertion lock the list, so the two never touch it at the same
        // time.
        rig.Log += line => { lock (log) log.Add(line); };
        // A one-second limit; the radio must be unkeyed within 4 s and a log line must mention "TX
        // limit".
        rig.TxLimitSeconds = 1;
        await rig.SetPttAsync(true);
        await WaitUntil(() => sim.Ptt);
        await WaitUntil(() => !sim.Ptt && !rig.State.Ptt, TimeSpan.FromSeconds(4));
        lock (log) Assert.Contains(log, line => line.Contains("TX limit"));
    }

    [Theory]
    [InlineData("icom", "Icom IC-705")] // the IC-7300 stand-in ignores another CI-V address
    [InlineData("yaesu", null)]        // a radio that is switched off
    public async Task ConnectThrowsWhenNothingAnswers(string family, string? otherRadio)
    {
        using var sim = SimulatedRadio.Start(family);
        // With no other radio, the simulator stays silent and the controller is set up for the
        // Yaesu FT-710. Otherwise the simulator answers, but the controller is set up for a
        // different model.
        sim.Silent = otherRadio is null;
        await using var rig = new Ft710Controller();
        rig.Configure(RadioCatalog.Find(otherRadio ?? "Yaesu FT-710"), 0, PttMethod.Cat, string.Empty, 0);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.ConnectAsync(sim.PortPath, sim.Baud, timeout.Token));
        Assert.Contains("did not answer", error.Message);
        // A failed connect leaves IsConnected false.
        Assert.False(rig.IsConnected);
    }

    [Fact]
    public async Task ARadioThatStopsAnsweringShowsDisconnected()
    {
        using var sim = SimulatedRadio.Start("icom");
        await using var rig = await ConnectAsync(sim, "Icom IC-7300", 115200);
        sim.Silent = true;
        // After silence, Connected must drop within 6 s. It must return within the default 3 s
        // once the radio answers again.
        await WaitUntil(() => !rig.State.Connected, TimeSpan.FromSeconds(6));
        sim.Silent = false;
        await WaitUntil(() => rig.State.Connected);
    }

    [Fact]
    public async Task WrongBaudIsNotAnswered()
    {
        using var sim = SimulatedRadio.Start("yaesu");
        await using var rig = new Ft710Controller();
        rig.Configure(RadioCatalog.Find("Yaesu FT-710"), 0, PttMethod.Cat, string.Empty, 0);
        // No token, as a manual Start passes none: the controller's own 4 s limit still ends it.
        var watch = Stopwatch.StartNew();
        // The baud is 9600 against the 38400 the FT-710 simulator answered at in the first test.
        // The 3.5 to 6 s range brackets the controller's 4 s limit.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.ConnectAsync(sim.PortPath, 9600, CancellationToken.None));
        Assert.Contains("did not answer a frequency read", error.Message);
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(3.5), TimeSpan.FromSeconds(6));
    }

    /// <summary>
    /// Trims and collapses whitespace, tabs included, upper-cases, and keeps / , ? = while dropping
    /// ! ~ * and non-ASCII letters. For example, "ünïcode ~*" loses ü and ï, leaving "ncode", then
    /// the trailing space and symbols go, giving "NCODE".
    /// </summary>
    [Theory]
    [InlineData("  cq  de dl1abc/p, 5nn?  ", "CQ DE DL1ABC/P, 5NN?")]
    [InlineData("tu\t73 = ee!", "TU 73 = EE")]
    [InlineData("ünïcode ~*", "NCODE")]
    public void CleanCwTextKeepsWhatTheKeyerCanSend(string text, string expected) =>
        Assert.Equal(expected, Ft710Controller.CleanCwText(text));

    /// <summary>
    /// The caller owns the returned controller and disposes it.
    /// </summary>
    private static async Task<Ft710Controller> ConnectAsync(SimulatedRadio sim, string radioName, int baud)
    {
        var rig = new Ft710Controller();
        rig.Configure(RadioCatalog.Find(radioName), 0, PttMethod.Cat, string.Empty, 0);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        await rig.ConnectAsync(sim.PortPath, baud, timeout.Token);
        // Polling fills mode and meters within a cycle or two.
        await WaitUntil(() => rig.State.Mode != "—" && rig.State.RxLevel is not null);
        return rig;
    }

    /// <summary>
    /// Checks the condition before each 50 ms wait, so a condition that is already true returns at
    /// once. The default limit is 3 s; past it the test fails with a timeout message.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, TimeSpan? limit = null)
    {
        var deadline = DateTime.UtcNow + (limit ?? TimeSpan.FromSeconds(3));
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the radio.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Binding port 0 lets the system pick a free port. The port is read and then released, so the
    /// caller can hand it on.
    /// </summary>
    private static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
