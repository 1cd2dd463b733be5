namespace Sending.Common.Audio;

/// <summary>
/// Resolves a fresh capture or playback through its factory on every call and disposes it when
/// done, so a long-lived manager never keeps an audio engine alive.
/// </summary>
public sealed class AudioDeviceManager : IAudioDeviceManager
{
    private readonly Func<IAudioCapture> _captureFactory;
    private readonly Func<IAudioPlayback> _playbackFactory;

    public AudioDeviceManager(Func<IAudioCapture> captureFactory, Func<IAudioPlayback> playbackFactory)
    {
        _captureFactory = captureFactory;
        _playbackFactory = playbackFactory;
    }

    public IReadOnlyList<AudioDevice> GetInputDevices()
    {
        using var capture = _captureFactory();
        return capture.GetInputDevices();
    }

    public IReadOnlyList<AudioDevice> GetOutputDevices()
    {
        using var playback = _playbackFactory();
        return playback.GetOutputDevices();
    }
}
