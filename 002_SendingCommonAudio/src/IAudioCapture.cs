/*
 * Lists and selects input devices, then pushes PCM frames to a callback until stopped.
 */
namespace Sending.Common.Audio;

public interface IAudioCapture : IDisposable
{
    IReadOnlyList<AudioDevice> GetInputDevices();
    void SetDevice(string deviceId);
    void Start(Action<short[]> onFrameReady);
    void Stop();
    bool IsCapturing { get; }
}
