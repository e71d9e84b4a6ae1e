// Stand-in for the SIPSorcery WebRTC library, written only from this program's callers. It carries
// audio and data-channel traffic over a loopback UDP JSON transport instead of ICE/DTLS/SCTP/SRTP.

namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, GSM, G723, PCMA, G722, G729, L16, OPUS, Unknown }

/// <summary>An audio codec choice compared by value: codec, RTP payload type, the sample rate the
/// encoder expects (<see cref="ClockRate"/>) and the rate RTP timestamps advance at.</summary>
public readonly record struct AudioFormat(AudioCodecsEnum Codec, int FormatID, int ClockRate = 8000, int RtpClockRate = 8000);
