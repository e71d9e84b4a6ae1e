// Stand-in for the SIPSorcery WebRTC library, written only from this program's callers. It carries
// audio and data-channel traffic over a loopback UDP JSON transport instead of ICE/DTLS/SCTP/SRTP.

namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, PCMA }

/// <summary>An audio codec choice compared by value: codec, the sample rate the encoder expects
/// (<see cref="ClockRate"/>) and the rate RTP timestamps advance at.</summary>
public readonly record struct AudioFormat(AudioCodecsEnum Codec, int ClockRate = 8000, int RtpClockRate = 8000);
