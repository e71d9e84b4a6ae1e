// Stand-in for the SIPSorcery WebRTC library, written only from this program's callers. It carries
// audio and data-channel traffic over a loopback UDP JSON transport instead of ICE/DTLS/SCTP/SRTP.

using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }

public enum RTCIceCredentialType { password }

public enum RTCIceCandidateType { host, relay }

public enum RTCIceGatheringState { gathering, complete }

public enum RTCIceConnectionState { closed, connected }

public enum RTCPeerConnectionState { closed, failed, @new, connected }

public enum RTCDataChannelState { open, closed }

public enum DataChannelPayloadProtocols
{
    WebRTC_String,
    WebRTC_Binary_Partial,
    WebRTC_Binary,
    WebRTC_String_Empty
}

public enum SDPMediaTypesEnum { audio, application }

/// <summary>RTP payload type numbers of the static formats (RFC 3551).</summary>
public enum SDPWellKnownMediaFormatsEnum { PCMU = 0, PCMA = 8 }

public enum MediaStreamStatusEnum { SendRecv, SendOnly }

/// <summary>Peer options, accepted and ignored: the transport always binds 127.0.0.1 and no
/// STUN or TURN server is ever contacted.</summary>
public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
    public IPAddress? X_BindAddress { get; set; }
    public bool X_DisableExternalIPResolutionOnStun { get; set; }
}

/// <summary>One STUN/TURN server entry; never contacted.</summary>
public sealed class RTCIceServer
{
    public string urls { get; set; } = string.Empty;
    public string? username { get; set; }
    public string? credential { get; set; }
    public RTCIceCredentialType credentialType { get; set; }
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = string.Empty;
}

/// <summary>A local candidate handed out through <c>onicecandidate</c>.</summary>
public sealed class RTCIceCandidate
{
    public string candidate { get; set; } = string.Empty;
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
    public string? usernameFragment { get; set; }
    public RTCIceCandidateType type { get; set; }
}

/// <summary>A remote candidate as signalled by the browser.</summary>
public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = string.Empty;
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
    public string? usernameFragment { get; set; }
}

/// <summary>A received RTP packet; only the payload is carried by the transport, so the header
/// fields stay zero.</summary>
public sealed class RTPPacket
{
    public RTPHeader Header { get; } = new();
    public byte[] Payload { get; set; } = Array.Empty<byte>();
}

/// <summary>The header fields the program hands on to the audio endpoint.</summary>
public sealed class RTPHeader
{
    public uint SyncSource { get; set; }
    public ushort SequenceNumber { get; set; }
    public uint Timestamp { get; set; }
    public int PayloadType { get; set; }
    public int MarkerBit { get; set; }
}

/// <summary>One static media format offered by a track.</summary>
public readonly struct SDPAudioVideoMediaFormat
{
    public SDPAudioVideoMediaFormat(SDPWellKnownMediaFormatsEnum knownFormat)
    {
        KnownFormat = knownFormat;
    }

    internal SDPWellKnownMediaFormatsEnum KnownFormat { get; }

    /// <summary>Maps the payload type to its audio format: PCMU (0) or PCMA (8), both at 8000 Hz.</summary>
    internal AudioFormat ToAudioFormat() => KnownFormat switch
    {
        SDPWellKnownMediaFormatsEnum.PCMU => new AudioFormat(AudioCodecsEnum.PCMU, 8000, 8000),
        _ => new AudioFormat(AudioCodecsEnum.PCMA, 8000, 8000)
    };
}

/// <summary>A local track: its media kind, formats and direction shape the answer SDP and the
/// formats announced once the remote side connects.</summary>
public sealed class MediaStreamTrack
{
    public MediaStreamTrack(
        SDPMediaTypesEnum kind,
        bool isRemote,
        List<SDPAudioVideoMediaFormat> capabilities,
        MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
    {
        Kind = kind;
        IsRemote = isRemote;
        Capabilities = capabilities.ToList();
        StreamStatus = streamStatus;
    }

    internal SDPMediaTypesEnum Kind { get; }
    internal bool IsRemote { get; }
    internal List<SDPAudioVideoMediaFormat> Capabilities { get; }
    internal MediaStreamStatusEnum StreamStatus { get; }
}
