/*
 * Captures audio from a WaveIn input, downmixes each buffer to mono 16-bit samples, resamples it
 * to the selected G.711 format's clock rate, encodes it and raises EncodedSample with the frame's
 * RTP duration and payload. StartAsync opens the device by walking a list of capture rates, trying
 * stereo before mono at each rate, until one opens. EnsureHealthyAsync and the RecordingStopped
 * handler both reopen the device through the same path. A semaphore serializes start, recovery and
 * dispose, while a lock guards the format that the capture callback reads. Packet count, last
 * frame time and RMS level are kept for monitoring.
 */
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;
using SIPSorcery.Media;

namespace DorviVel.StationBridge.Services;

public sealed class Ft710LiveAudioCapture : IAsyncDisposable
{
    /// <summary>
    /// Tried in this order, highest first; _rateAttempt indexes into it.
    /// </summary>
    private static readonly int[] CaptureRates = { 48000, 44100, 32000, 16000, 8000 };
    private readonly object _sync = new();
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly List<AudioFormat> _formats;
    private readonly AudioEncoder _encoder = new(false, false);
    private readonly int _deviceIndex;
    private readonly string _deviceName;
    private WaveIn? _capture;
    private AudioFormat _selectedFormat;
    private int _captureRate;
    private int _captureChannels = 1;
    /// <summary>
    /// Index of the next rate to try. StartAsync and EnsureHealthyAsync reset it to 0, but recovery
    /// after a stop resets it only once every rate has been tried.
    /// </summary>
    private int _rateAttempt;
    private bool _closing;

    public event Action<uint, byte[]>? EncodedSample;
    public event Action<string>? Log;
    public long PacketCount { get; private set; }
    public DateTimeOffset LastFrameAt { get; private set; } = DateTimeOffset.MinValue;
    public double LastRmsDb { get; private set; } = -120;
    public int CaptureRate => _captureRate;
    public string DeviceName => _deviceName;

    public Ft710LiveAudioCapture(int deviceIndex, string deviceName)
    {
        _deviceIndex = deviceIndex;
        _deviceName = string.IsNullOrWhiteSpace(deviceName) ? "Windows default input" : deviceName;
        _formats = _encoder.SupportedFormats
            .Where(format => format.Codec is AudioCodecsEnum.PCMA or AudioCodecsEnum.PCMU)
            .ToList();
        // If the encoder lists no PCMA or PCMU format, indexing here throws and construction
        // fails.
        _selectedFormat = _formats[0];
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the internal list.
    /// </summary>
    public List<AudioFormat> GetFormats() => _formats.ToList();

    public void SetFormat(AudioFormat format)
    {
        if (format.Codec is not AudioCodecsEnum.PCMA and not AudioCodecsEnum.PCMU)
            throw new InvalidOperationException("Live Radio requires browser-compatible G.711 audio.");
        // Locked because OnDataAvailable reads the format on the capture callback thread.
        lock (_sync) _selectedFormat = format;
    }

    public async Task StartAsync()
    {
        await _lifecycleGate.WaitAsync();
        try
        {
            // A capture that is already open makes a second start a no-op.
            if (_capture is not null)
                return;
            _closing = false;
            _rateAttempt = 0;
            StartCaptureAtNextSupportedRate();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task EnsureHealthyAsync()
    {
        // Cheap check without the gate; MinValue means no capture has ever opened, and frames seen
        // within the last 3 s count as healthy.
        if (_closing || _capture is null || LastFrameAt == DateTimeOffset.MinValue ||
            DateTimeOffset.UtcNow - LastFrameAt <= TimeSpan.FromSeconds(3))
            return;

        await _lifecycleGate.WaitAsync();
        try
        {
            // Checked again under the gate because another caller may have reopened the device
            // while this one waited.
            if (_closing || _capture is null || DateTimeOffset.UtcNow - LastFrameAt <= TimeSpan.FromSeconds(3))
                return;
            Log?.Invoke("FT-710 receiver capture stalled; reopening the saved USB input automatically.");
            StopAndDisposeCapture();
            _rateAttempt = 0;
            StartCaptureAtNextSupportedRate();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private void StartCaptureAtNextSupportedRate()
    {
        Exception? lastException = null;
        var maxSourceChannels = 1;
        try
        {
            // The reported channel count is clamped to 1..2. The exception is swallowed only for a
            // negative device index; for any other index it propagates out of the start.
            maxSourceChannels = Math.Clamp(WaveIn.GetCapabilities(_deviceIndex).Channels, 1, 2);
        }
        catch when (_deviceIndex < 0)
        {
            // The default virtual endpoint can hide its channel count; capture it in mono.
        }
        while (_rateAttempt < CaptureRates.Length)
        {
            // The post-increment uses up a rate even when both channel layouts fail, so if 48000
            // fails, the next call starts at 44100.
            var rate = CaptureRates[_rateAttempt++];
            foreach (var sourceChannels in maxSourceChannels > 1 ? new[] { 2, 1 } : new[] { 1 })
            {
            WaveIn? capture = null;
            try
            {
                capture = new WaveIn
                {
                    DeviceNumber = _deviceIndex,
                    BufferMilliseconds = 20,
                    NumberOfBuffers = 3,
                    WaveFormat = new WaveFormat(rate, 16, sourceChannels)
                };
                capture.DataAvailable += OnDataAvailable;
                capture.RecordingStopped += OnRecordingStopped;
                capture.StartRecording();
                _capture = capture;
                _captureRate = rate;
                _captureChannels = sourceChannels;
                // Seeding the frame time gives a fresh capture 3 s of grace before
                // EnsureHealthyAsync treats it as stalled.
                LastFrameAt = DateTimeOffset.UtcNow;
                Log?.Invoke($"FT-710 receiver capture active on {_deviceName} at {rate / 1000.0:0.#} kHz.");
                return;
            }
            catch (Exception ex)
            {
                lastException = ex;
                // Handlers are unhooked before a failed attempt is disposed, so a half-opened
                // device cannot call back into this object.
                if (capture is not null)
                {
                    capture.DataAvailable -= OnDataAvailable;
                    capture.RecordingStopped -= OnRecordingStopped;
                    capture.Dispose();
                }
            }
            }
        }
        // Reached only after every rate and channel layout has failed; the last failure is kept as
        // the inner exception.
        throw new InvalidOperationException(
            $"The saved FT-710 receiver input '{_deviceName}' could not be opened at a supported audio rate.",
            lastException);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs args)
    {
        if (_closing || args.BytesRecorded < sizeof(short))
            return;
        try
        {
            // Frames equal bytes / 2 / channels. For example, 20 ms of 48 kHz stereo is 3840
            // bytes, or 960 frames; a trailing partial frame is dropped.
            var sourceSamples = args.BytesRecorded / sizeof(short) / _captureChannels;
            if (sourceSamples < 1)
                return;
            var pcm = new short[sourceSamples];
            var squaredEnergy = 0.0;
            for (var sampleIndex = 0; sampleIndex < sourceSamples; sampleIndex++)
            {
                var offset = (sampleIndex * _captureChannels) * sizeof(short);
                var summed = 0;
                for (var channel = 0; channel < _captureChannels; channel++)
                    summed += BitConverter.ToInt16(args.Buffer, offset + channel * sizeof(short));
                // Channels are summed in an int so the sum cannot overflow a short; the average
                // always fits back into a short.
                var sample = (short)(summed / _captureChannels);
                pcm[sampleIndex] = sample;
                // Scales the sample to [-1, 1) for the RMS level.
                var normalized = sample / 32768.0;
                squaredEnergy += normalized * normalized;
            }

            AudioFormat selected;
            lock (_sync) selected = _selectedFormat;
            var webRtcRate = selected.ClockRate;
            var delivered = _captureRate == webRtcRate
                ? pcm
                : PcmResampler.Resample(pcm, _captureRate, webRtcRate);
            if (delivered.Length == 0)
                return;
            var encoded = _encoder.EncodeAudio(delivered, selected);
            // For example, 960 samples at 48 kHz resampled to 8 kHz give 160 samples, and 160 /
            // 8000 × 8000 = 160 RTP units. The value is at least 1.
            var durationRtpUnits = (uint)Math.Max(1, Math.Round(delivered.Length / (double)webRtcRate * selected.RtpClockRate));
            PacketCount++;
            LastFrameAt = DateTimeOffset.UtcNow;
            var rms = Math.Sqrt(squaredEnergy / sourceSamples);
            // Converts RMS to dBFS with a floor of -120; an RMS of 0.1 gives -20 dB.
            LastRmsDb = rms <= 0.000001 ? -120 : Math.Max(-120, 20 * Math.Log10(rms));
            EncodedSample?.Invoke(durationRtpUnits, encoded);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so one bad buffer does not escape the WaveIn
            // callback.
            Log?.Invoke($"FT-710 receiver frame: {ex.Message}");
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        // A stop that carries no exception, or one that happens while closing, does not trigger
        // recovery.
        if (_closing || args.Exception is null)
            return;
        Log?.Invoke($"FT-710 receiver capture stopped: {args.Exception.Message}");
        // Not awaited; RecoverAfterStopAsync catches and logs its own errors.
        _ = RecoverAfterStopAsync();
    }

    private async Task RecoverAfterStopAsync()
    {
        await _lifecycleGate.WaitAsync();
        try
        {
            if (_closing)
                return;
            StopAndDisposeCapture();
            // Short pause before the device is reopened.
            await Task.Delay(500);
            // Recovery carries on from the next untried rate and wraps to the first only when the
            // list is used up.
            if (_rateAttempt >= CaptureRates.Length)
                _rateAttempt = 0;
            StartCaptureAtNextSupportedRate();
        }
        catch (Exception ex)
        {
            Log?.Invoke($"FT-710 receiver recovery: {ex.Message}");
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private void StopAndDisposeCapture()
    {
        var capture = _capture;
        // The field is cleared first, so health checks and StartAsync see no open capture.
        _capture = null;
        if (capture is null)
            return;
        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        // Errors from stopping are ignored so that Dispose still runs.
        try { capture.StopRecording(); } catch { }
        capture.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await _lifecycleGate.WaitAsync();
        try
        {
            // Set under the gate, so a recovery waiting on the gate sees _closing and exits
            // without reopening.
            _closing = true;
            StopAndDisposeCapture();
        }
        finally
        {
            _lifecycleGate.Release();
        }
        // The encoder and the gate are disposed only after the gate has been released.
        _encoder.Dispose();
        _lifecycleGate.Dispose();
    }
}
