namespace DorviVel.StationBridge.Models;

/// <summary>An audio device as listed by the system; a negative index has no number shown.</summary>
public sealed record AudioDeviceInfo(int Index, string Name)
{
    /// <summary>
    /// A negative index prints the name alone. For example, (-1, "Speakers") gives "Speakers",
    /// while (3, "Speakers") gives "3: Speakers".
    /// </summary>
    public override string ToString() => Index >= 0 ? $"{Index}: {Name}" : Name;
}

/// <summary>Persisted user preferences for the native Windows bridge.</summary>
public sealed class BridgeSettings
{
    public string ApiUrl { get; set; } = "https://dorvivel.com/api/station-bridge-native.php";
    public string Callsign { get; set; } = "";
    public string ProtectedBridgeToken { get; set; } = "";
    public bool RememberLogin { get; set; } = true;
    public string ComPort { get; set; } = "";
    public int BaudRate { get; set; } = 38400;
    /// <summary>
    /// RadioCatalog.Find resolves this name to a catalogue entry, and an unknown or empty value
    /// resolves to the first one.
    /// </summary>
    public string RadioModel { get; set; } = RadioCatalog.DefaultName;
    public PttMethod PttMethod { get; set; }
    /// <summary>CI-V address in hex WITHOUT the leading 0x, e.g. "7C". Empty lets the agent auto-detect.</summary>
    public string CivAddress { get; set; } = "";
    public string HamlibAddress { get; set; } = "127.0.0.1:4532";
    public int HamlibModel { get; set; }
    public bool StartMinimized { get; set; }
    public int TxLimitMinutes { get; set; } = 10;
    public bool BandLock { get; set; } = true;
    /// <summary>Physical ITU Region (1–3) used for the band check.</summary>
    public int ItuRegion { get; set; } = 2;
    public int RadioAudioInputIndex { get; set; } = -1;
    public string RadioAudioInputName { get; set; } = "";
    public int RadioAudioOutputIndex { get; set; } = -1;
    public string RadioAudioOutputName { get; set; } = "";
    public bool AutoStart { get; set; } = true;
    public bool AutoReconnect { get; set; } = true;
    public bool WasRunning { get; set; } = true;
    public bool ResumeLiveRadio { get; set; }
    public bool AutoResumeLiveRadio { get; set; } = true;
    /// <summary>
    /// This stays zero until a frequency is stored. AmateurBands.IsInside treats zero as inside, so
    /// nothing is rejected before a frequency is known.
    /// </summary>
    public long LastFrequencyHz { get; set; }
    public string LastMode { get; set; } = "";
}
