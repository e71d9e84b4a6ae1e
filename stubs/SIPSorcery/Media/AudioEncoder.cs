// Stand-in for the SIPSorcery WebRTC library, written only from this program's callers. It carries
// audio and data-channel traffic over a loopback UDP JSON transport instead of ICE/DTLS/SCTP/SRTP.

using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>
/// Encodes 16-bit PCM as ITU-T G.711 μ-law (PCMU) or A-law (PCMA), the two formats it offers at
/// 8000 Hz. The linear and Opus flags of the second constructor are accepted and ignored.
/// </summary>
public sealed class AudioEncoder : IDisposable
{
    // μ-law adds this bias so every segment starts on a power of two; inputs are clipped first so
    // the biased value still fits in 15 bits.
    private const int MuLawBias = 0x84;
    private const int MuLawClip = 32635;

    public AudioEncoder()
    {
    }

    public AudioEncoder(bool includeLinearFormats, bool includeOpus)
    {
    }

    public List<AudioFormat> SupportedFormats { get; } = new()
    {
        new AudioFormat(AudioCodecsEnum.PCMU, 8000, 8000),
        new AudioFormat(AudioCodecsEnum.PCMA, 8000, 8000)
    };

    /// <summary>Encodes one byte per sample; any codec other than PCMU or PCMA throws
    /// <see cref="NotSupportedException"/>.</summary>
    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        Func<short, byte> encode = format.Codec switch
        {
            AudioCodecsEnum.PCMU => LinearToMuLaw,
            AudioCodecsEnum.PCMA => LinearToALaw,
            _ => throw new NotSupportedException($"Audio codec {format.Codec} is not supported by this encoder.")
        };
        var encoded = new byte[pcm.Length];
        for (var i = 0; i < pcm.Length; i++)
            encoded[i] = encode(pcm[i]);
        return encoded;
    }

    /// <summary>G.711 μ-law: sign bit, 3-bit segment and 4-bit mantissa of the biased magnitude,
    /// all bits inverted. Silence (0) encodes as 0xFF.</summary>
    internal static byte LinearToMuLaw(short sample)
    {
        int value = sample;
        var sign = value < 0 ? 0x80 : 0x00;
        // Widened to int first so negating -32768 cannot overflow.
        if (value < 0) value = -value;
        if (value > MuLawClip) value = MuLawClip;
        value += MuLawBias;

        var segment = 7;
        for (var mask = 0x4000; (value & mask) == 0 && segment > 0; mask >>= 1)
            segment--;
        var mantissa = (value >> (segment + 3)) & 0x0F;
        return (byte)~(sign | (segment << 4) | mantissa);
    }

    /// <summary>G.711 A-law on the top 13 bits: 3-bit segment and 4-bit mantissa, with the even
    /// bits toggled (0x55) and the sign set for non-negative input. Silence (0) encodes as 0xD5.</summary>
    internal static byte LinearToALaw(short sample)
    {
        var value = sample >> 3;
        int toggle;
        if (value >= 0)
        {
            toggle = 0xD5;
        }
        else
        {
            toggle = 0x55;
            // One's complement keeps the negative range symmetric with the positive one.
            value = -value - 1;
        }

        var segment = 0;
        // Segment n ends at (0x20 << n) - 1: 0x1F, 0x3F, … 0xFFF.
        while (segment < 8 && value > (0x20 << segment) - 1)
            segment++;
        if (segment >= 8)
            return (byte)(0x7F ^ toggle);

        var mantissa = segment < 2 ? (value >> 1) & 0x0F : (value >> segment) & 0x0F;
        return (byte)(((segment << 4) | mantissa) ^ toggle);
    }

    public void Dispose()
    {
    }
}
