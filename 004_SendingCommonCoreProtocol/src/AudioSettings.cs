/*
 * Holds mutable audio preferences: chosen input and output devices, activation mode, and
 * threshold, gain and volume defaults.
 */
namespace Sending.Common.Core.Protocol;

public sealed class AudioSettings
{
    public string? InputDeviceId { get; set; }

    public string? OutputDeviceId { get; set; }

    public VoiceActivationMode ActivationMode { get; set; }

    public float VoiceActivityThreshold { get; set; } = 0.02f;

    public int InputGain { get; set; } = 100;

    public int OutputVolume { get; set; } = 100;
}
