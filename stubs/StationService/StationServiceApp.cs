// Stand-in for the remote-operation service's web host, for development and tests only: HTTPS on
// 127.0.0.1 with a self-signed certificate, one JSON endpoint, and the release manifest and installer.
namespace StationService;

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

/// <summary>
/// The stand-in service as a host that a console run or a test can start in-process. It listens on
/// 127.0.0.1 over HTTPS with a self-signed certificate, answers every bridge, remote-operator and
/// listener action on one JSON endpoint (see <see cref="StationState"/>), and serves the release
/// manifest and installer. Everything is kept in memory and lost when the host stops.
/// </summary>
public sealed class StationServiceApp : IAsyncDisposable
{
    // SDP text is full of '+' and quotes; relaxed escaping keeps answers readable in logs and curl.
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly WebApplication _app;

    private StationServiceApp(WebApplication app, int port, string? certificatePath, IReadOnlyList<string> accounts)
    {
        _app = app;
        Port = port;
        CertificatePath = certificatePath;
        Accounts = accounts;
    }

    /// <summary>The port actually bound; "--port 0" lets the system pick a free one.</summary>
    public int Port { get; }
    public string BaseUrl => $"https://127.0.0.1:{Port}";
    public string ApiUrl => BaseUrl + "/api/station-bridge-native.php";
    /// <summary>Where the certificate PEM was written, or null without --cert-out.</summary>
    public string? CertificatePath { get; }
    /// <summary>The accounts as "CALLSIGN / password / bridge name", for printing.</summary>
    public IReadOnlyList<string> Accounts { get; }

    /// <summary>
    /// Parses the command line (--port, --cert-out, --account CALLSIGN:PASSWORD:BRIDGE NAME,
    /// --host, --release-version, --installer), makes or reuses the certificate and starts
    /// listening. Bad options throw ArgumentException.
    /// </summary>
    public static async Task<StationServiceApp> StartAsync(string[] args)
    {
        var port = 8443;
        string? certOut = null, releaseVersion = null, installer = null;
        var hosts = new List<string>();
        var state = new StationState();
        for (var i = 0; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            switch (args[i])
            {
                case "--port":
                    port = int.TryParse(Value(), out var p) && p is >= 0 and <= 65535 ? p : throw new ArgumentException("--port needs a number from 0 to 65535.");
                    break;
                case "--cert-out": certOut = Path.GetFullPath(Value()); break;
                case "--host": hosts.Add(Value()); break;
                case "--release-version": releaseVersion = Value(); break;
                case "--installer": installer = Path.GetFullPath(Value()); break;
                case "--account":
                    // The bridge name is everything after the second colon, so it may hold colons.
                    var parts = Value().Split(':', 3);
                    if (parts.Length < 2 || parts[0].Trim().Length < 2 || parts[1].Length == 0)
                    {
                        throw new ArgumentException("--account needs CALLSIGN:PASSWORD[:BRIDGE NAME].");
                    }
                    state.AddAccount(parts[0], parts[1], parts.Length == 3 && parts[2].Trim().Length > 0 ? parts[2].Trim() : "Home Station");
                    break;
                default: throw new ArgumentException($"Unknown option {args[i]}.");
            }
        }

        if (installer is not null && releaseVersion is null)
        {
            throw new ArgumentException("--installer needs --release-version.");
        }
        if (installer is not null && !File.Exists(installer))
        {
            throw new ArgumentException($"Installer {installer} does not exist.");
        }

        var certificate = LoadOrCreateCertificate(certOut, hosts);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();

        app.MapPost("/api/station-bridge-native.php", async (HttpContext context) =>
        {
            JsonObject? body = null;
            try
            {
                body = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted) as JsonObject;
            }
            catch (JsonException)
            {
            }
            var (status, answer) = body is null
                ? (400, StationState.Error("The request body must be a JSON object."))
                : state.Handle(body);
            await WriteJsonAsync(context, status, answer);
        });

        // The manifest lives beside the API path; the installer is named in it under the fixed
        // download host, which this service also answers for (see --host).
        var installerName = installer is null ? null : Path.GetFileName(installer);
        var installerHash = installer is null ? null : Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(installer)));
        // A version without --installer publishes only latest_version.
        app.MapGet("/api/station-bridge-update.php", (HttpContext context) =>
        {
            if (releaseVersion is null)
            {
                return WriteJsonAsync(context, 404, StationState.Error("No release published."));
            }
            var manifest = new JsonObject { ["latest_version"] = releaseVersion };
            if (installerName is not null)
            {
                manifest["windows_installer_url"] = "https://downloads.example/" + Uri.EscapeDataString(installerName);
                manifest["windows_sha256"] = installerHash;
            }
            return WriteJsonAsync(context, 200, manifest);
        });
        app.MapGet("/{fileName}", (string fileName) => installer is not null && fileName == installerName
            ? Results.File(installer, "application/octet-stream", installerName)
            : Results.NotFound());
        app.MapGet("/live/{slug}", (string slug) => state.LivePage(slug) is { } html
            ? Results.Content(html, "text/html; charset=utf-8")
            : Results.NotFound());

        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var service = new StationServiceApp(app, new Uri(address).Port, certOut, state.DescribeAccounts());
        state.BaseUrl = service.BaseUrl;
        return service;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static async Task WriteJsonAsync(HttpContext context, int status, JsonObject answer)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(answer.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// Reuses PATH and PATH.key from an earlier start when both exist and the certificate is still
    /// valid and names every requested host, because a process that already loaded SSL_CERT_FILE
    /// keeps trusting that one. Otherwise it makes a new one for localhost, 127.0.0.1, ::1 and the
    /// extra names. It is its own CA as well as a server certificate, which is what OpenSSL needs
    /// to accept it as a trust root.
    /// </summary>
    private static X509Certificate2 LoadOrCreateCertificate(string? certOut, IReadOnlyList<string> hosts)
    {
        var keyOut = certOut + ".key";
        if (certOut is not null && File.Exists(certOut) && File.Exists(keyOut))
        {
            var existing = X509Certificate2.CreateFromPemFile(certOut, keyOut);
            if (existing.NotAfter > DateTime.Now.AddDays(1) &&
                hosts.Append("localhost").Append("127.0.0.1").All(h => existing.MatchesHostname(h)))
            {
                return existing;
            }
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Station Service Stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        foreach (var host in hosts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (IPAddress.TryParse(host, out var ip))
            {
                names.AddIpAddress(ip);
            }
            else
            {
                names.AddDnsName(host);
            }
        }
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));

        if (certOut is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(certOut)!);
            File.WriteAllText(certOut, certificate.ExportCertificatePem() + "\n");
            File.Delete(keyOut);
            // The key is created readable by its owner only.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }
            using var writer = new StreamWriter(keyOut, options);
            writer.Write(key.ExportPkcs8PrivateKeyPem() + "\n");
        }
        return certificate;
    }
}
