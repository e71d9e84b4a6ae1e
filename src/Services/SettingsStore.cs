using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorviVel.StationBridge.Models;

namespace DorviVel.StationBridge.Services;

/// <summary>
/// Keeps the bridge settings as an indented JSON file in this program's folder under the user's
/// application-data folder (%APPDATA%\DorviVel\StationBridge on Windows,
/// $XDG_CONFIG_HOME/DorviVel/StationBridge elsewhere). A missing or unreadable file gives the
/// defaults, so a damaged file never stops the window from opening.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DorviVel",
        "StationBridge",
        "settings.json");

    // Saves from different handlers can overlap; one at a time keeps them off the same file.
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>
    /// Reads the saved settings. A file that is missing, empty, not JSON or not readable yields a
    /// fresh <see cref="BridgeSettings"/> with its defaults.
    /// </summary>
    public BridgeSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new BridgeSettings();
            return JsonSerializer.Deserialize<BridgeSettings>(File.ReadAllText(FilePath)) ?? new BridgeSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new BridgeSettings();
        }
    }

    /// <summary>Writes the settings, creating the folder if needed.</summary>
    public async Task SaveAsync(BridgeSettings settings)
    {
        await _saveGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await using var stream = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await JsonSerializer.SerializeAsync(stream, settings, WriteOptions);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// On Windows the token is encrypted with DPAPI for the current user and returned as Base64,
    /// so the copy on disk is useless to another account or computer. Where DPAPI does not exist
    /// the token is returned as it is.
    /// </summary>
    public string ProtectToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return string.Empty;
        if (!OperatingSystem.IsWindows()) return token;
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Reverses <see cref="ProtectToken"/>. A value that cannot be unprotected (another Windows
    /// account, another computer, or a damaged file) gives an empty token, which means signing in
    /// again.
    /// </summary>
    public string UnprotectToken(string protectedToken)
    {
        if (string.IsNullOrWhiteSpace(protectedToken)) return string.Empty;
        if (!OperatingSystem.IsWindows()) return protectedToken.Trim();
        try
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(protectedToken.Trim()), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return string.Empty;
        }
    }
}
