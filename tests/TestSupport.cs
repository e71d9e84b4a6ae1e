/*
 * Holds the helpers shared by the tests, and the global using gives every test file xUnit. Service
 * starts one in-process test service lazily, on first use, with ten accounts that share one
 * password, and gives the tests sign-in, raw JSON actions and a polling helper. RemotePeer plays
 * the browser side of a remote session over UDP. A background loop collects every text message by
 * channel label with its arrival time, and tests read or wait on that list under a lock.
 */
global using Xunit;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DorviVel.StationBridge.Models;
using DorviVel.StationBridge.Services;
using StationService;

namespace DorviVel.StationBridge.Tests;

/// <summary>
/// One service stand-in for the whole run. Its certificate is written where tests.runsettings points
/// SSL_CERT_FILE, so the bridge's own HttpClient trusts it. Each test signs in with its own account,
/// because a second sign-in of one callsign takes the first one's station over.
/// </summary>
internal static class Service
{
    public const string Password = "test-password";
    public const string ReleaseVersion = "1.0.0";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Lazy makes the service start once and lets every caller await the same task. Port 0 lets the
    /// system choose a free port, and the certificate goes to SSL_CERT_FILE or a fixed fallback
    /// path.
    /// </summary>
    private static readonly Lazy<Task<StationServiceApp>> App = new(() =>
    {
        var args = new List<string>
        {
            "--port", "0",
            "--cert-out", Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? "/tmp/station-bridge-tests/service-cert.pem",
            "--release-version", ReleaseVersion
        };
        // Registers accounts 1 through 10 as callsign:password:name, so account i is named Station
        // i.
        for (var i = 1; i <= 10; i++) args.AddRange(["--account", $"{Callsign(i)}:{Password}:Station {i}"]);
        return StationServiceApp.StartAsync(args.ToArray());
    });

    public static string Callsign(int account) => $"T{account}EST";

    public static async Task<string> ApiUrlAsync() => (await App.Value).ApiUrl;

    public static async Task<string> SignInAsync(int account)
    {
        using var api = new BridgeNativeApiClient();
        // Signs in through the bridge's own API client and returns a new bridge token.
        var login = await api.LoginAsync(await ApiUrlAsync(), Callsign(account), Password, CancellationToken.None);
        return login.BridgeToken;
    }

    /// <summary>Posts one action as the remote operator or a listener and returns the answer.</summary>
    public static async Task<JsonElement> CallAsync(string action, object? fields = null, int? account = null)
    {
        // Round-trips the anonymous object through JSON to get its fields as a dictionary, so the
        // action and any account credentials can be added beside them.
        var body = fields is null
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(fields))!;
        body["action"] = action;
        if (account is int a)
        {
            body["callsign"] = Callsign(a);
            body["password"] = Password;
        }
        using var response = await Http.PostAsJsonAsync(await ApiUrlAsync(), body);
        // Clone lets the root outlive the parsed document.
        var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        // Any reply that is not ok fails the test, with the action and the full reply in the
        // message.
        Assert.True(root.GetProperty("ok").GetBoolean(), $"{action}: {root}");
        return root;
    }

    /// <summary>
    /// Calls the probe every 100 ms until it returns non-null, and throws after the deadline (10 s
    /// by default). The probe always runs at least once.
    /// </summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe, int timeoutMs = 10_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var value = await probe();
            if (value is not null) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The expected result did not arrive in time.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The radio model and baud both come from the catalog's default entry.
    /// </summary>
    public static BridgeSettings Settings(string apiUrl, string port) => new()
    {
        ApiUrl = apiUrl,
        ComPort = port,
        RadioModel = RadioCatalog.DefaultName,
        BaudRate = RadioCatalog.Find(RadioCatalog.DefaultName).DefaultBaud,
        TxLimitMinutes = 0
    };
}

/// <summary>
/// Plays the remote browser over the WebRTC stand-in's transport: one JSON object per UDP datagram,
/// sent to the bridge's host candidate.
/// </summary>
internal sealed class RemotePeer : IDisposable
{
    /// <summary>
    /// Bound to a loopback port the system picks; the receive loop reads from this same socket.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint _bridge;
    /// <summary>
    /// Every received text message in arrival order with its UTC time. The list is locked because
    /// the receive loop adds to it while tests read it.
    /// </summary>
    private readonly List<(string Label, JsonElement Message, DateTime At)> _received = [];
    private readonly CancellationTokenSource _stop = new();

    public RemotePeer(string candidate)
    {
        // "candidate:1 1 udp 2130706431 127.0.0.1 <port> typ host"
        var parts = candidate.Split(' ');
        // Fields 4 and 5 of the space-separated candidate are the address and port, as in the
        // example above.
        _bridge = new IPEndPoint(IPAddress.Parse(parts[4]), int.Parse(parts[5]));
        // Receiving starts at once so no reply is missed after the first Open.
        _ = Task.Run(ReceiveAsync);
    }

    public void Open(string label) => Send(new { kind = "open", label });
    public void Text(string label, object message) => Send(new { kind = "text", label, data = JsonSerializer.Serialize(message) });
    public void Binary(string label, byte[] data) => Send(new { kind = "binary", label, data = Convert.ToBase64String(data) });

    private void Send(object datagram) => _udp.Send(JsonSerializer.SerializeToUtf8Bytes(datagram), _bridge);

    /// <summary>Messages of one type on one channel, oldest first.</summary>
    public List<(JsonElement Message, DateTime At)> Messages(string label, string type)
    {
        lock (_received)
            return _received.Where(x => x.Label == label && x.Message.GetProperty("type").GetString() == type)
                .Select(x => (x.Message, x.At)).ToList();
    }

    /// <summary>
    /// Waits until more than after messages of that type exist and returns the one at index after,
    /// so after 1 returns the second. A timeout surfaces as an exception from the continuation.
    /// </summary>
    public Task<JsonElement> NextAsync(string label, string type, int after = 0) =>
        Service.EventuallyAsync<JsonElement?>(() =>
        {
            var list = Messages(label, type);
            return Task.FromResult<JsonElement?>(list.Count > after ? list[after].Message : null);
        }).ContinueWith(t => t.Result!.Value);

    private async Task ReceiveAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var result = await _udp.ReceiveAsync(_stop.Token);
                using var doc = JsonDocument.Parse(result.Buffer);
                var root = doc.RootElement;
                // Only text datagrams are kept; their data is itself a JSON string, parsed a
                // second time.
                if (root.GetProperty("kind").GetString() != "text") continue;
                var message = JsonDocument.Parse(root.GetProperty("data").GetString()!).RootElement.Clone();
                lock (_received) _received.Add((root.GetProperty("label").GetString()!, message, DateTime.UtcNow));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the receive loop end on OperationCanceledException before the
        // socket is disposed.
        _stop.Cancel();
        _udp.Dispose();
    }

    /// <summary>16-bit little-endian mono PCM of a 1 kHz tone at 16 kHz, 20 ms long.</summary>
    public static byte[] ToneFrame()
    {
        // 320 samples at 2 bytes each give 640 bytes, which is 20 ms at 16,000 samples per second.
        // An amplitude of 8000 fits within the short range.
        var bytes = new byte[640];
        for (var i = 0; i < 320; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / 16000.0)));
        return bytes;
    }

    /// <summary>
    /// A minimal offer with one audio section and one data-channel section; the tests expect the
    /// bridge's answer to contain an audio section.
    /// </summary>
    public const string OfferSdp =
        "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n" +
        "m=audio 9 UDP/TLS/RTP/SAVPF 0\r\na=mid:0\r\na=sendrecv\r\n" +
        "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\na=mid:1\r\n";
}
