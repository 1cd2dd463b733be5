namespace Sending.Common.Audio;

/// <summary>
/// Lists the machine's audio devices for screens that pick one, without holding a device open.
/// </summary>
public interface IAudioDeviceManager
{
    IReadOnlyList<AudioDevice> GetInputDevices();
    IReadOnlyList<AudioDevice> GetOutputDevices();
}
