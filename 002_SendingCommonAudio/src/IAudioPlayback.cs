/*
 * Lists and selects output devices and accepts PCM frames for playback between Start and Stop.
 */
namespace Sending.Common.Audio;

public interface IAudioPlayback : IDisposable
{
    IReadOnlyList<AudioDevice> GetOutputDevices();
    void SetDevice(string deviceId);
    void SubmitFrame(short[] pcmData);
    void Start();
    void Stop();
}
