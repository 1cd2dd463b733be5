/*
 * Plays mono 48 kHz audio by queueing 16-bit frames for a SoundPlayer that sits on a MiniAudio
 * output device's master mixer. A lazily created engine serves both enumeration and Start and is
 * disposed only in Dispose. Start opens the device named through SetDevice, builds the queue and
 * player, and starts them. SubmitFrame converts each frame to float and appends it, and does
 * nothing until Start has run. Stop tears all of that down so that Start can build it again.
 */
using SoundFlow.Abstracts;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Backends.MiniAudio.Devices;
using SoundFlow.Backends.MiniAudio.Enums;
using SoundFlow.Components;
using SoundFlow.Enums;
using SoundFlow.Providers;
using SoundFlow.Structs;

namespace Sending.Common.Audio;

public sealed class SoundFlowPlayback : IAudioPlayback
{
    private MiniAudioEngine? _engine;
    private AudioPlaybackDevice? _playbackDevice;
    private QueueDataProvider? _queueProvider;
    private SoundPlayer? _player;
    private string? _selectedDeviceId;
    /// <summary>
    /// Gates SubmitFrame and makes repeated Start or Stop calls return at once.
    /// </summary>
    private bool _started;
    private float[]? _convertBuffer;

    public IReadOnlyList<AudioDevice> GetOutputDevices()
    {
        var devices = new List<AudioDevice>();
        // Enumeration failures are swallowed, and the devices collected so far, possibly none, are
        // returned.
        try
        {
            var engine = GetEngine();
            engine.UpdateAudioDevicesInfo();
            var backend = engine.ActiveBackend == MiniAudioBackend.Null
                ? null
                : engine.ActiveBackend.ToString();

            foreach (var dev in engine.PlaybackDevices)
            {
                if (string.IsNullOrWhiteSpace(dev.Name))
                    continue;
                // Name is used as the id, matching the lookup in ResolvePlaybackDevice.
                devices.Add(new AudioDevice(dev.Name, dev.Name, dev.IsDefault, backend));
            }
        }
        catch { }
        return devices;
    }

    public void SetDevice(string deviceId)
    {
        _selectedDeviceId = deviceId;
    }

    public void Start()
    {
        if (_started) return;

        var engine = GetEngine();
        engine.UpdateAudioDevicesInfo();

        var format = new AudioFormat
        {
            Format = SampleFormat.F32,
            Channels = 1,
            Layout = ChannelLayout.Mono,
            SampleRate = 48000
        };

        var targetDevice = ResolvePlaybackDevice(engine);
        var deviceConfig = new MiniAudioDeviceConfig { PeriodSizeInMilliseconds = 10 };
        _playbackDevice = engine.InitializePlaybackDevice(targetDevice, format, deviceConfig);

        // Holds up to four 960-sample frames, which is 80 ms at 48 kHz, and is set to the Drop
        // behaviour once full.
        _queueProvider = new QueueDataProvider(format, 960 * 4, QueueFullBehavior.Drop);
        _player = new SoundPlayer(engine, format, _queueProvider);
        // The player is in the mixer and playing before the device starts, so it is already there
        // when the device begins pulling audio.
        _playbackDevice.MasterMixer.AddComponent(_player);
        _player.Play();
        _playbackDevice.Start();
        // Sized for one 960-sample frame and reused by every SubmitFrame call.
        _convertBuffer = new float[960];
        _started = true;
    }

    public void SubmitFrame(short[] pcmData)
    {
        if (!_started || _queueProvider == null || _convertBuffer == null) return;

        // Convert Int16 PCM to Float32 into a reused buffer
        var count = Math.Min(pcmData.Length, _convertBuffer.Length);
        // Frames longer than 960 are cut to 960. Dividing by 32768 maps -32768 to exactly -1.0 and
        // 32767 to about 0.99997.
        for (var i = 0; i < count; i++)
            _convertBuffer[i] = pcmData[i] / 32768f;
        _queueProvider.AddSamples(_convertBuffer.AsSpan(0, count));
    }

    public void Stop()
    {
        if (!_started) return;
        // The device stops first, so no callback mixes the player or reads the queue while they
        // are disposed; teardown then runs from the player to the queue to the device.
        if (_playbackDevice is { IsRunning: true })
            _playbackDevice.Stop();
        if (_player != null)
        {
            _player.Stop();
            _player.Dispose();
            _player = null;
        }
        if (_queueProvider != null)
        {
            _queueProvider.Dispose();
            _queueProvider = null;
        }
        if (_playbackDevice != null)
        {
            _playbackDevice.Dispose();
            _playbackDevice = null;
        }
        _started = false;
    }

    public void Dispose()
    {
        // Stop runs first so the devices and player are gone before the engine they were created
        // from is disposed.
        Stop();
        if (_engine != null)
        {
            _engine.Dispose();
            _engine = null;
        }
    }

    private DeviceInfo? ResolvePlaybackDevice(AudioEngine engine)
    {
        // With no selection, or no exact name match, null is passed to InitializePlaybackDevice.
        if (string.IsNullOrEmpty(_selectedDeviceId))
            return null;
        foreach (var dev in engine.PlaybackDevices)
        {
            if (dev.Name == _selectedDeviceId)
                return dev;
        }
        return null;
    }

    private MiniAudioEngine GetEngine()
    {
        return _engine ??= new MiniAudioEngine();
    }
}
