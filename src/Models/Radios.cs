namespace DorviVel.StationBridge.Models;

/// <summary>
/// CAT dialect. <see cref="Yaesu"/>, <see cref="YaesuFt710"/> and <see cref="Kenwood"/> speak ASCII CAT.
/// </summary>
public enum RigFamily { Yaesu, YaesuFt710, Kenwood, Icom, Hamlib, Both }

/// <summary>
/// One radio the wizard can drive. Yaesu and Kenwood radios use ASCII CAT commands; Icom radios
/// use CI-V frames; everything else goes through Hamlib rigctld.
/// </summary>
/// <param name="SmeterMax">Raw S-meter full scale for the radio.</param>
/// <param name="YaesuFrequencyDigits">Nine digits for the FT-710/FTDX10/FT-991/FT-891 dialect; eight for FT-DX5000/FT-950/FT-2000/FT-450</param>
/// <param name="DataModeCommand">Data sub-mode command; empty where none is used</param>
public sealed record RadioDefinition(
    string Name,
    RigFamily Family,
    int DefaultBaud,
    byte CivAddress = 0,
    string PttOn = "TX1;",
    string PttOff = "TX0;",
    int SmeterMax = 255,
    int YaesuFrequencyDigits = 9,
    string DataModeCommand = "",
    bool HasTunerCommand = true,
    string Note = "")
{
    /// <summary>
    /// Every family except Hamlib counts as serial, including Both.
    /// </summary>
    public bool IsSerial => Family != RigFamily.Hamlib;
    /// <summary>
    /// Icom, Hamlib and Both are not ASCII. The Elecraft and FlexRadio entries use the Kenwood
    /// family, so they count as ASCII.
    /// </summary>
    public bool IsAscii => Family is RigFamily.Yaesu or RigFamily.YaesuFt710 or RigFamily.Kenwood;
    public override string ToString() => Name;
}

/// <summary>
/// The shipping catalogue. Ordered so the default radio (FT-710) comes first.
/// </summary>
public static class RadioCatalog
{
    /// <summary>
    /// This must match the first entry of All, because that entry is also what Find returns for an
    /// unmatched name.
    /// </summary>
    public const string DefaultName = "Yaesu FT-710";
    /// <summary>Last entry: rigctld covers whatever Yaesu/Kenwood/Icom/FlexRadio cannot reach.</summary>
    public const string HamlibName = "Other radio (Hamlib rigctld)";

    /// <summary>
    /// The name is trimmed and compared ignoring case. A null, blank or unknown name falls back to
    /// All[0], so callers never receive null.
    /// </summary>
    public static RadioDefinition Find(string name) =>
        All.FirstOrDefault(r => string.Equals(r.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>
    /// Entries pass optional values by position in the record's parameter order: CivAddress, PttOn,
    /// PttOff, SmeterMax, YaesuFrequencyDigits, DataModeCommand, HasTunerCommand, Note. Reordering
    /// or inserting a parameter silently shifts them. Keep the default radio first and the Hamlib
    /// entry last.
    /// </summary>
    public static readonly IReadOnlyList<RadioDefinition> All = new List<RadioDefinition>
    {
        // Yaesu — FT-DX family (ASCII CAT).
        new(DefaultName, RigFamily.YaesuFt710, 38400),
        new("Yaesu FTDX10", RigFamily.Yaesu, 38400),
        new("Yaesu FTDX101D / FTDX101MP", RigFamily.Yaesu, 38400),
        new("Yaesu FT-991 / FT-991A", RigFamily.Yaesu, 38400),
        new("Yaesu FT-891", RigFamily.Yaesu, 38400),
        new("Yaesu FT-DX3000", RigFamily.Yaesu, 38400),
        new("Yaesu FT-DX1200", RigFamily.Yaesu, 38400),
        new("Yaesu FT-DX5000", RigFamily.Yaesu, 38400, 0, "TX1;", "TX0;", 255, 8),
        new("Yaesu FT-950", RigFamily.Yaesu, 38400, 0, "TX1;", "TX0;", 255, 8),
        new("Yaesu FT-2000", RigFamily.Yaesu, 38400, 0, "TX1;", "TX0;", 255, 8),
        new("Yaesu FT-450 / FT-450D", RigFamily.Yaesu, 38400, 0, "TX1;", "TX0;", 255, 8),
        new("Yaesu FT-710 (generic Yaesu CAT)", RigFamily.Yaesu, 38400,
            Note: "Use only if the standard FT-710 entry has a problem."),

        // Icom — CI-V (binary BCD frames). Addresses per Icom's published table.
        new("Icom IC-7300", RigFamily.Icom, 115200, 0x94),
        new("Icom IC-705", RigFamily.Icom, 115200, 0xA4),
        new("Icom IC-7610", RigFamily.Icom, 115200, 0x98),
        new("Icom IC-9700", RigFamily.Icom, 115200, 0xA2),
        new("Icom IC-905", RigFamily.Icom, 115200, 0xAC),
        new("Icom IC-7851", RigFamily.Icom, 115200, 0x8E),
        new("Icom IC-7850", RigFamily.Icom, 115200, 0x8E),
        new("Icom IC-7100", RigFamily.Icom, 19200, 0x88),
        new("Icom IC-7600", RigFamily.Icom, 19200, 0x7A),
        new("Icom IC-7410", RigFamily.Icom, 19200, 0x80),
        new("Icom IC-7200", RigFamily.Icom, 19200, 0x76),
        new("Icom IC-9100", RigFamily.Icom, 19200, 0x7C),
        new("Icom IC-7000", RigFamily.Icom, 19200, 0x70),
        new("Icom IC-756PRO III", RigFamily.Icom, 19200, 0x6E),
        new("Icom IC-746PRO", RigFamily.Icom, 19200, 0x66),
        new("Icom IC-718", RigFamily.Icom, 9600, 0x5E, HasTunerCommand: false,
            Note: "The IC-718 cannot key by CAT: choose RTS or DTR for PTT."),
        new("Icom (other CI-V radio)", RigFamily.Icom, 19200, 0x94,
            Note: "Enter your radio's CI-V address."),

        // Kenwood — ASCII CAT; RX; returns the radio to receive.
        new("Kenwood TS-890S", RigFamily.Kenwood, 115200, 0, "TX1;", "RX;", 70, 9, "DA1;"),
        new("Kenwood TS-990S", RigFamily.Kenwood, 115200, 0, "TX1;", "RX;", 70, 9, "DA1;"),
        new("Kenwood TS-590S / TS-590SG", RigFamily.Kenwood, 115200, 0, "TX1;", "RX;", 30, 9, "DA1;"),
        new("Kenwood TS-480", RigFamily.Kenwood, 57600, 0, "TX1;", "RX;", 30, 9, HasTunerCommand: true),
        new("Kenwood TS-2000", RigFamily.Kenwood, 57600, 0, "TX;", "RX;", 30, 9, HasTunerCommand: true),
        new("Kenwood TS-870S", RigFamily.Kenwood, 57600, 0, "TX;", "RX;", 30, 9, HasTunerCommand: false),
        new("Kenwood (other)", RigFamily.Kenwood, 57600, 0, "TX;", "RX;", 30, 9),

        // Elecraft inherits Kenwood CAT semantics. Hamlib remains the fallback when its
        // vendor-specific k-command extensions are needed.
        new("Elecraft K4", RigFamily.Kenwood, 38400, 0, "TX;", "RX;", 21, 9,
            "MD6;", false),
        new("Elecraft K3 / K3S", RigFamily.Kenwood, 38400, 0, "TX;", "RX;", 21, 9,
            "MD6;", false),
        new("Elecraft KX3 / KX2", RigFamily.Kenwood, 38400, 0, "TX;", "RX;", 21, 9,
            "MD6;", false),

        // FlexRadio has no hardware CAT; SmartSDR exposes a Kenwood-style virtual serial port.
        new("FlexRadio (SmartSDR CAT)", RigFamily.Kenwood, 38400, 0, "TX;", "RX;", 30, 9,
            "MD9;", false, "Pick the SmartSDR CAT virtual COM port."),

        new(HamlibName, RigFamily.Hamlib, 0, 0, "TX1;", "TX0;", 255, 9, "", true,
            "Works with any radio Hamlib supports (300+ models)."),
    };
}

/// <summary>Amateur bands by ITU Region (1, 2 or 3; anything else is treated as Region 2).</summary>
public static class AmateurBands
{
    /// <summary>
    /// Bounds are in MHz and inclusive at both ends. They apply in every region, alongside that
    /// region's own list.
    /// </summary>
    private static readonly (double Low, double High)[] Common =
    {
        (1.8, 2.0), (5.25, 5.45), (10.1, 10.15), (14.0, 14.35), (18.068, 18.168),
        (21.0, 21.45), (24.89, 24.99), (28.0, 29.7), (1240, 1300)
    };

    public static bool IsInside(long hz, int region)
    {
        // Negative values take this path too, so they are never rejected.
        if (hz <= 0) return true; // frequency not yet known: do not false-gate
        // For example, 14_074_000 Hz becomes 14.074 MHz, which falls inside (14.0, 14.35).
        var mhz = hz / 1_000_000.0;
        (double Low, double High)[] extras = region switch
        {
            1 => new[] { (3.5, 3.8), (7.0, 7.2), (50.0, 54.0), (70.0, 70.5), (144.0, 146.0), (430.0, 440.0) },
            3 => new[] { (3.5, 3.9), (7.0, 7.3), (50.0, 54.0), (144.0, 148.0), (430.0, 440.0) },
            _ => new[] { (3.5, 4.0), (7.0, 7.3), (50.0, 54.0), (144.0, 148.0), (222.0, 225.0), (420.0, 450.0), (902.0, 928.0) },
        };
        // Any region other than 1 or 3, including 0, uses the Region 2 list. Band edges pass: 7.2
        // MHz is inside in Region 1 but 7.25 MHz is not, while Region 2 accepts up to 7.3.
        return Common.Concat(extras).Any(b => mhz >= b.Low && mhz <= b.High);
    }
}
