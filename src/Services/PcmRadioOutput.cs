using NAudio.Wave;

namespace DorviVel.StationBridge.Services;

/// <summary>
/// The fast microphone path into the radio. Frames from the browser's PCM data channel are
/// 16-bit little-endian mono samples at the configured rate; every well-formed frame is counted
/// and metered, but it is only queued for playback on the radio's USB input while the transmit
/// gate is open. Frames arrive on a socket thread, so all state is guarded by one lock.
/// </summary>
public sealed class PcmRadioOutput : IDisposable
{
    private const double FloorDb = -120;
    private readonly object _sync = new();
    private WaveOut? _output;
    private BufferedWaveProvider? _buffer;
    private int _outputIndex = int.MinValue;
    private int _sampleRate;
    private bool _gateOpen;
    private long _packetCount;
    private DateTimeOffset _lastFrameAt = DateTimeOffset.MinValue;
    private double _peakDb = FloorDb;

    public long PacketCount => Interlocked.Read(ref _packetCount);

    public DateTimeOffset LastFrameAt
    {
        get { lock (_sync) return _lastFrameAt; }
    }

    public double PeakDb
    {
        get { lock (_sync) return _peakDb; }
    }

    /// <summary>
    /// True while the output device is open and playing; it turns false again if the device
    /// stops on its own, for example when the USB audio cable is unplugged.
    /// </summary>
    public bool IsReady
    {
        get
        {
            lock (_sync) return OutputPlaying();
        }
    }

    /// <summary>
    /// Opens the output device (-1 is the Windows default) at the given rate. Calling it again
    /// with the same device and rate keeps the open device; a different device or rate closes it
    /// and opens the new one. A device that cannot be opened, including a machine without the
    /// Windows audio stack, does not throw: IsReady simply stays false and frames are still
    /// counted.
    /// </summary>
    public void Configure(int outputIndex, int sampleRate)
    {
        lock (_sync)
        {
            if (OutputPlaying() && _outputIndex == outputIndex && _sampleRate == sampleRate)
                return;

            CloseOutput();
            _outputIndex = outputIndex;
            _sampleRate = sampleRate;
            WaveOut? output = null;
            try
            {
                // Half a second of buffer is plenty for speech; overflow drops the newest audio
                // rather than building up delay on the air.
                var buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, 1), TimeSpan.FromMilliseconds(500))
                {
                    DiscardOnBufferOverflow = true,
                    ReadFully = true
                };
                output = new WaveOut
                {
                    DeviceNumber = outputIndex,
                    BufferMilliseconds = 40,
                    NumberOfBuffers = 3
                };
                output.Init(buffer);
                output.Play();
                _output = output;
                _buffer = buffer;
            }
            catch (Exception)
            {
                // Missing devices and a missing winmm.dll both end here; the caller reads IsReady.
                try { output?.Dispose(); } catch { }
                _output = null;
                _buffer = null;
            }
        }
    }

    /// <summary>
    /// Takes one frame from the data channel. A frame must hold a whole number of 16-bit samples;
    /// empty or odd-length frames are refused with false. A usable frame is counted, timestamped,
    /// and its peak level recorded in dBFS with a floor of -120 (a full-scale sample gives 0 dB,
    /// silence gives -120). It reaches the radio only while the gate is open and the device is
    /// ready.
    /// </summary>
    public bool AcceptPacket(byte[] data)
    {
        if (data is null || data.Length == 0 || data.Length % sizeof(short) != 0)
            return false;

        var peak = 0;
        for (var offset = 0; offset < data.Length; offset += sizeof(short))
        {
            // Magnitudes are taken in int so -32768 does not overflow.
            var magnitude = Math.Abs((int)BitConverter.ToInt16(data, offset));
            if (magnitude > peak) peak = magnitude;
        }

        var normalized = peak / 32768.0;
        var peakDb = normalized <= 0.000001 ? FloorDb : Math.Max(FloorDb, 20 * Math.Log10(normalized));

        lock (_sync)
        {
            _peakDb = peakDb;
            _lastFrameAt = DateTimeOffset.UtcNow;
            Interlocked.Increment(ref _packetCount);
            if (_gateOpen && _buffer is not null)
                _buffer.AddSamples(data, 0, data.Length);
        }

        return true;
    }

    /// <summary>
    /// Opens or closes the path to the radio. Closing also drops any audio still queued, so the
    /// tail of one transmission never plays at the start of the next.
    /// </summary>
    public void SetGate(bool open)
    {
        lock (_sync)
        {
            _gateOpen = open;
            if (!open) _buffer?.ClearBuffer();
        }
    }

    private bool OutputPlaying()
        => _output is not null && _output.PlaybackState == PlaybackState.Playing;

    private void CloseOutput()
    {
        var output = _output;
        _output = null;
        _buffer = null;
        if (output is null)
            return;
        // A failing stop must not prevent the device handle from being released.
        try { output.Stop(); } catch { }
        try { output.Dispose(); } catch { }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _gateOpen = false;
            CloseOutput();
        }
    }
}
