namespace Sending.Common.Core.Protocol;

/// <summary>
/// How the microphone opens; voice activity is the default, so a fresh AudioSettings uses its
/// VoiceActivityThreshold.
/// </summary>
public enum VoiceActivationMode
{
    VoiceActivity,
    PushToTalk
}
