namespace DorviVel.StationBridge.Services;

/// <summary>
/// Converts 16-bit mono PCM between sample rates by linear interpolation. It is meant for short
/// speech frames, where the small aliasing of a plain linear resampler is not audible over G.711.
/// </summary>
public static class PcmResampler
{
    /// <summary>
    /// Returns the frame at <paramref name="toRate"/>. The output length is the input length scaled
    /// by toRate / fromRate and rounded, and never less than one sample for a non-empty frame; for
    /// example 960 samples at 48 kHz become 160 samples at 8 kHz. Each output sample lies between
    /// the two nearest input samples.
    /// </summary>
    public static short[] Resample(short[] pcm, int fromRate, int toRate)
    {
        // The length is computed in double so large frames at high rates cannot overflow an int
        // product.
        var outputLength = Math.Max(1, (int)Math.Round(pcm.Length * (double)toRate / fromRate, MidpointRounding.AwayFromZero));
        var output = new short[outputLength];
        var step = fromRate / (double)toRate;
        var last = pcm.Length - 1;
        for (var i = 0; i < outputLength; i++)
        {
            var position = i * step;
            var index = (int)position;
            if (index >= last)
            {
                // Past the final input sample there is no right-hand neighbour, so the last sample
                // is held.
                output[i] = pcm[last];
                continue;
            }

            var fraction = position - index;
            var value = pcm[index] + (pcm[index + 1] - pcm[index]) * fraction;
            output[i] = (short)Math.Round(value);
        }

        return output;
    }
}
