using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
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
    // Property names are matched case-insensitively, and enums are read as numbers (as written)
    // or as their names, so a hand-edited file still loads.
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    // Ties the protected token to this program, so another program running as the same user
    // cannot unprotect it by accident with an empty entropy.
    private static readonly byte[] TokenEntropy = Encoding.UTF8.GetBytes("DorviVel.StationBridge.BridgeToken.v1");

    // Saves from different handlers can overlap; one at a time keeps them off the shared temp file.
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public SettingsStore()
        : this(DefaultFilePath)
    {
    }

    public SettingsStore(string filePath)
    {
        FilePath = filePath;
    }

    public static string DefaultFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DorviVel",
        "StationBridge",
        "settings.json");

    public string FilePath { get; }

    /// <summary>
    /// Reads the saved settings. A file that is missing, empty, not JSON or not readable yields a
    /// fresh <see cref="BridgeSettings"/> with its defaults.
    /// </summary>
    public BridgeSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new BridgeSettings();
            var settings = JsonSerializer.Deserialize<BridgeSettings>(File.ReadAllText(FilePath), ReadOptions)
                ?? new BridgeSettings();
            // An explicit null or blank address would leave sign-in with nowhere to go.
            if (string.IsNullOrWhiteSpace(settings.ApiUrl)) settings.ApiUrl = new BridgeSettings().ApiUrl;
            settings.ProtectedBridgeToken ??= string.Empty;
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new BridgeSettings();
        }
    }

    /// <summary>
    /// Writes the settings to a temporary file beside the real one and then moves it into place,
    /// so a crash mid-write leaves the previous file intact. Outside Windows the file is readable
    /// by the owner only, because the remembered token is stored there as it is.
    /// </summary>
    public async Task SaveAsync(BridgeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _saveGate.WaitAsync();
        try
        {
            var folder = Path.GetDirectoryName(FilePath)!;
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
            else Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var temporaryPath = FilePath + ".tmp";
            await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(stream.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                await JsonSerializer.SerializeAsync(stream, settings, WriteOptions);
            }
            File.Move(temporaryPath, FilePath, overwrite: true);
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
            Encoding.UTF8.GetBytes(token), TokenEntropy, DataProtectionScope.CurrentUser);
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
                Convert.FromBase64String(protectedToken.Trim()), TokenEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return string.Empty;
        }
    }
}
