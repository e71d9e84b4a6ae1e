namespace DorviVel.StationBridge.Models;

/// <summary>
/// Yaesu FT-710 has its own member apart from the general Yaesu family, so radios can be matched
/// specifically.
/// </summary>
public enum RigFamily
{
    YaesuFt710,
    Yaesu,
    Kenwood,
    Icom,
    Hamlib
}

public enum PttMethod
{
    Cat,
    Rts,
    Dtr
}
