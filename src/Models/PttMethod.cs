/*
 * Enumerates three alternative push-to-talk keying methods as enum values.
 */
namespace DorviVel.StationBridge.Models;

public enum PttMethod
{
    Cat,
    Rts,
    Dtr
}
