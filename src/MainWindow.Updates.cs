/*
 * Checks a release manifest over HTTP and compares its version with the running one. It then
 * reports the result, opens a browser download, or fetches, hash-verifies and silently runs a
 * Windows installer. Manual checks report even the up-to-date case, while automatic ones stay
 * quiet until an update exists. The _updateInProgress flag guards the download-and-install stage
 * against overlapping checks. The install waits for StationIsIdle before saving settings,
 * launching the installer and closing the window, and failures surface as exceptions to the
 * caller.
 */
using Avalonia.Controls;
using System.Text.Json;

namespace DorviVel.StationBridge;

public sealed partial class MainWindow : Window
{
    private async Task CheckForUpdateAsync(CancellationToken cancellationToken, bool manual)
    {
        if (_updateInProgress || _closing)
            return;

        // Unix seconds make each manifest request URL differ from one sent in an earlier second.
        var cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var response = await UpdateHttpClient.GetAsync(
            $"{UpdateManifestUrl}?platform=windows&current={CurrentReleaseVersion}&_={cacheBuster}",
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var manifest = JsonDocument.Parse(body);
        var root = manifest.RootElement;
        // A missing key yields null, which Version.TryParse rejects; versions compare by numeric
        // component, so 1.10 counts as newer than 1.9.
        var latestVersionText = root.TryGetProperty("latest_version", out var latest) ? latest.GetString() : null;
        if (!Version.TryParse(latestVersionText, out var latestVersion) ||
            !Version.TryParse(CurrentReleaseVersion, out var currentVersion))
        {
            throw new InvalidOperationException("The update service returned an invalid release version.");
        }
        if (latestVersion <= currentVersion)
        {
            if (manual)
            {
                SetBridgeStatus($"Station Bridge {CurrentReleaseVersion} is up to date.");
                AppendLog($"UPDATE CHECK: Windows Station Bridge {CurrentReleaseVersion} is current.");
            }
            return;
        }

        var installerUrl = root.TryGetProperty("windows_installer_url", out var url) ? url.GetString() : null;
        var expectedHash = root.TryGetProperty("windows_sha256", out var hash)
            ? hash.GetString()?.Trim().ToLowerInvariant()
            : null;
        // The installer link must start with one fixed HTTPS prefix, compared case-insensitively;
        // otherwise the check fails with an exception.
        if (string.IsNullOrWhiteSpace(installerUrl) ||
            !installerUrl.StartsWith("https://downloads.example/", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The update service did not provide a trusted Windows installer.");
        }

        // A SHA-256 hex digest is 64 characters long, so any other length is handled as if no hash
        // were published.
        if (string.IsNullOrWhiteSpace(expectedHash) || expectedHash.Length != 64)
        {
            // If the published file cannot be integrity-verified, do not
            // auto-launch it. Fall back to opening the download in the browser.
            if (manual)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerUrl)
                {
                    UseShellExecute = true
                });
                AppendLog($"UPDATE AVAILABLE: {latestVersion}; opened the download page.");
            }
            return;
        }

        // The flag is set only after all manifest checks pass, and checked again here because
        // another check may have begun while this one fetched the manifest. The finally block
        // clears it on every exit, including the idle timeout and exceptions.
        if (_updateInProgress)
            return;
        _updateInProgress = true;
        try
        {
            AppendLog($"UPDATE: Station Bridge {latestVersion} is available; downloading and verifying it.");
            var updateDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorviVel",
                "StationBridgeUpdates");
            Directory.CreateDirectory(updateDirectory);
            var installerPath = Path.Combine(
                updateDirectory,
                $"DorviVel-Station-Bridge-Setup-{latestVersion}.exe");
            // A file already cached under this version's name is reused only when its hash still
            // matches; otherwise it is downloaded again.
            if (!File.Exists(installerPath) ||
                !string.Equals(await Sha256Async(installerPath, cancellationToken), expectedHash, StringComparison.Ordinal))
            {
                // Downloading to a side file and moving it only after the hash matches keeps the
                // final name from holding partial or mismatched data.
                var temporaryPath = installerPath + ".download";
                // ResponseHeadersRead returns once headers arrive, so the body streams to disk
                // instead of being buffered whole in memory.
                using var download = await UpdateDownloadClient.GetAsync(
                    installerUrl,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                download.EnsureSuccessStatusCode();
                // The output stream is disposed before hashing, so the hash reads the complete,
                // flushed file.
                await using (var output = File.Create(temporaryPath))
                    await download.Content.CopyToAsync(output, cancellationToken);
                var actualHash = await Sha256Async(temporaryPath, cancellationToken);
                if (!string.Equals(actualHash, expectedHash, StringComparison.Ordinal))
                {
                    File.Delete(temporaryPath);
                    throw new InvalidOperationException(
                        "The downloaded update did not match its published SHA-256 fingerprint and was discarded.");
                }
                File.Move(temporaryPath, installerPath, overwrite: true);
            }
            AppendLog($"UPDATE: Station Bridge {latestVersion} verified (SHA-256 OK).");

            // Polls every 30 seconds until the station is idle; past attempt 1440 it gives up
            // after about 1441 × 30 s ≈ 12 hours, leaving the verified installer cached for a
            // later check and letting finally clear the flag.
            for (var attempt = 0; !StationIsIdle(); attempt++)
            {
                if (attempt == 0)
                    SetBridgeStatus(
                        $"Update {latestVersion} is ready and will install as soon as nobody is operating the station.");
                if (attempt > 1440)
                    return;
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            }

            SetBridgeStatus($"Installing Station Bridge {latestVersion}. The station reconnects automatically in about a minute.");
            AppendLog($"UPDATE: installing Station Bridge {latestVersion} silently; the app will restart and reconnect.");
            // Settings are written before the installer starts and Close ends the window, so they
            // are on disk before the process goes away.
            await SaveSettingsAsync();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath, "/S")
            {
                UseShellExecute = true,
                WorkingDirectory = updateDirectory
            });
            Close();
        }
        finally
        {
            _updateInProgress = false;
        }
    }
}
