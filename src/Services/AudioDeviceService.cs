/*
 * Lists NAudio wave input and output devices, each list headed by a Windows-default entry with
 * index -1. It picks a radio device by matching lowercased names against four fixed substrings.
 */
using DorviVel.StationBridge.Models;
using NAudio.Wave;

namespace DorviVel.StationBridge.Services;

public static class AudioDeviceService
{
    public static IReadOnlyList<AudioDeviceInfo> GetInputs()
    {
        // Index -1 marks the default entry, so inputs[0] in ResolveRadioInput always exists even
        // with no devices.
        var items = new List<AudioDeviceInfo> { new(-1, "Windows default input") };
        for (var i = 0; i < WaveIn.DeviceCount; i++)
        {
            var caps = WaveIn.GetCapabilities(i);
            items.Add(new AudioDeviceInfo(i, caps.ProductName));
        }
        return items;
    }

    public static IReadOnlyList<AudioDeviceInfo> GetOutputs()
    {
        var items = new List<AudioDeviceInfo>(){ new(-1, "Windows default output") };
        for (var i = 0; i < WaveOut.DeviceCount; i++)
        {
            var caps = WaveOut.GetCapabilities(i);
            items.Add(new AudioDeviceInfo(i, caps.ProductName));
        }
        return items;
    }

    /// <summary>
    /// Returns -1, the default entry, when no name matches.
    /// </summary>
    public static int AutoDetectRadioInput(IReadOnlyList<AudioDeviceInfo> devices) =>
        devices.FirstOrDefault(IsLikelyRadio)?.Index ?? -1;

    public static int AutoDetectRadioOutput(IReadOnlyList<AudioDeviceInfo> devices) =>
        devices.FirstOrDefault(IsLikelyRadio)?.Index ?? -1;

    /// <summary>
    /// Tries in order the saved name (unless it is the default label), the saved index if it still
    /// looks like a radio, any radio-like input, the saved index, and then the default entry.
    /// Matching by name first means a renumbered device is still found.
    /// </summary>
    public static AudioDeviceInfo ResolveRadioInput(int savedIndex, string savedName)
    {
        var inputs = GetInputs();
        if (!string.IsNullOrWhiteSpace(savedName) &&
            !string.Equals(savedName, "Windows default input", StringComparison.OrdinalIgnoreCase) &&
            inputs.FirstOrDefault(item => string.Equals(item.Name, savedName, StringComparison.OrdinalIgnoreCase)) is { } byName)
            return byName;
        if (inputs.FirstOrDefault(item => item.Index == savedIndex && IsLikelyRadio(item)) is { } saved)
            return saved;
        if (inputs.FirstOrDefault(IsLikelyRadio) is { } radio)
            return radio;
        return inputs.FirstOrDefault(item => item.Index == savedIndex) ?? inputs[0];
    }

    private static bool IsLikelyRadio(AudioDeviceInfo item)
    {
        var name = item.Name.ToLowerInvariant();
        return name.Contains("usb audio") || name.Contains("ft-710") || name.Contains("yaesu") || name.Contains("0d8c");
    }
}
