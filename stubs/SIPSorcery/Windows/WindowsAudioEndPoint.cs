// Stand-in for the SIPSorcery WebRTC library, written only from this program's callers. It carries
// audio and data-channel traffic over a loopback UDP JSON transport instead of ICE/DTLS/SCTP/SRTP.

using System.Net;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

/// <summary>
/// A Windows sound-card endpoint without any device I/O: no devices are listed, no samples are
/// captured or played, and the format and lifecycle methods do nothing.
/// </summary>
public sealed class WindowsAudioEndPoint
{
    private readonly AudioEncoder _encoder;

    public WindowsAudioEndPoint(AudioEncoder encoder, int audioOutDeviceIndex = -1, int audioInDeviceIndex = -1)
    {
        _encoder = encoder;
    }

    // Without devices there is nothing to capture or fail, so these events exist for the callers'
    // subscriptions but are never raised.
#pragma warning disable CS0067
    public event Action<string>? OnAudioSourceError;
    public event Action<string>? OnAudioSinkError;
    public event Action<uint, byte[]>? OnAudioSourceEncodedSample;
#pragma warning restore CS0067

    /// <summary>Always empty: no Windows capture devices exist on this machine.</summary>
    public static List<string> GetAvailableAudioInputDevices() => new();

    /// <summary>A copy of the encoder's formats.</summary>
    public List<AudioFormat> GetAudioSourceFormats() => _encoder.SupportedFormats.ToList();

    public void SetAudioSourceFormat(AudioFormat format)
    {
    }

    public void SetAudioSinkFormat(AudioFormat format)
    {
    }

    /// <summary>Received audio for the output device; without one it has nowhere to play.</summary>
    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
    }

    public Task Start() => Task.CompletedTask;

    public Task PauseAudioSink() => Task.CompletedTask;

    public Task ResumeAudioSink() => Task.CompletedTask;

    public Task Close() => Task.CompletedTask;
}
