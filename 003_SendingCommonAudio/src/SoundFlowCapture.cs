/*
 * Captures mono 48 kHz float audio from a MiniAudio input device and hands it to one callback as
 * 960-sample 16-bit frames. A lazily created engine serves both enumeration and Start, and lives
 * until Dispose. Start opens the device chosen through SetDevice with a 10 ms period and hooks
 * OnAudioProcessed, which buffers samples and emits each full frame. Stop unhooks and disposes the
 * device but keeps the engine, so Start can run again.
 */
using SoundFlow.Abstracts;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Backends.MiniAudio.Devices;
using SoundFlow.Backends.MiniAudio.Enums;
using SoundFlow.Enums;
using SoundFlow.Structs;

namespace Sending.Common.Audio;

public sealed class SoundFlowCapture : IAudioCapture
{
    private MiniAudioEngine? _engine;
    private AudioCaptureDevice? _captureDevice;
    private Action<short[]>? _callback;
    private string? _selectedDeviceId;
    /// <summary>
    /// Pending float samples, up to four frames' worth; only the first _accumCount entries are
    /// valid.
    /// </summary>
    private float[]? _accumBuffer;
    private int _accumCount;
    /// <summary>
    /// The same array is passed to the callback for every frame and is overwritten by the next one,
    /// so a consumer that keeps it sees later samples.
    /// </summary>
    private short[]? _reusableFrame;

    public bool IsCapturing { get; private set; }

    public IReadOnlyList<AudioDevice> GetInputDevices()
    {
        var devices = new List<AudioDevice>();
        // Any failure is swallowed and the devices gathered so far, possibly none, are returned.
        try
        {
            var engine = GetEngine();
            engine.UpdateAudioDevicesInfo();
            var backend = engine.ActiveBackend == MiniAudioBackend.Null
                ? null
                : engine.ActiveBackend.ToString();

            foreach (var dev in engine.CaptureDevices)
            {
                if (string.IsNullOrWhiteSpace(dev.Name))
                    continue;
                // The name doubles as the id, which is what ResolveCaptureDevice matches against.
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

    public void Start(Action<short[]> onFrameReady)
    {
        if (IsCapturing) return;

        _callback = onFrameReady;
        var engine = GetEngine();
        engine.UpdateAudioDevicesInfo();

        var format = new AudioFormat
        {
            Format = SampleFormat.F32,
            Channels = 1,
            Layout = ChannelLayout.Mono,
            SampleRate = 48000
        };

        var targetDevice = ResolveCaptureDevice(engine);
        var deviceConfig = new MiniAudioDeviceConfig { PeriodSizeInMilliseconds = 10 };
        _captureDevice = engine.InitializeCaptureDevice(targetDevice, format, deviceConfig);

        // Accumulate samples until we have a full 20 ms frame (960 samples at 48 kHz)
        _accumBuffer = new float[960 * 4];
        _accumCount = 0;
        _reusableFrame = new short[960];

        _captureDevice.OnAudioProcessed += OnAudioProcessed;
        _captureDevice.Start();
        IsCapturing = true;
    }

    public void Stop()
    {
        IsCapturing = false;
        if (_captureDevice != null)
        {
            _captureDevice.OnAudioProcessed -= OnAudioProcessed;
            if (_captureDevice.IsRunning)
                _captureDevice.Stop();
            _captureDevice.Dispose();
            _captureDevice = null;
        }
        _accumCount = 0;
    }

    public void Dispose()
    {
        Stop();
        if (_engine != null)
        {
            _engine.Dispose();
            _engine = null;
        }
    }

    private void OnAudioProcessed(Span<float> samples, Capability capability)
    {
        // Callbacks for other capabilities, or ones that arrive before Start has set up the
        // buffers, are ignored.
        if (capability != Capability.Record || _callback == null || _accumBuffer == null) return;

        var remaining = samples;
        // Example: a 1000-sample block is copied whole, one frame is emitted and the 40 left over
        // move to the front. The inner loop always drains below 960, so at least 2880 free slots
        // remain.
        while (remaining.Length > 0)
        {
            var spaceLeft = _accumBuffer.Length - _accumCount;
            var toCopy = Math.Min(remaining.Length, spaceLeft);
            remaining[..toCopy].CopyTo(_accumBuffer.AsSpan(_accumCount));
            _accumCount += toCopy;
            remaining = remaining[toCopy..];

            // Emit full 20 ms frames (960 samples)
            while (_accumCount >= 960)
            {
                var pcmFrame = _reusableFrame!;
                // Scaling by 32767 is clamped, and then the cast truncates toward zero: 0.5
                // becomes 16383, and 1.5 (49150.5) becomes 32767.
                for (var i = 0; i < 960; i++)
                    pcmFrame[i] = (short)Math.Clamp(_accumBuffer[i] * 32767f, short.MinValue, short.MaxValue);

                // Shift remaining accumulated samples
                Array.Copy(_accumBuffer, 960, _accumBuffer, 0, _accumCount - 960);
                _accumCount -= 960;

                _callback(pcmFrame);
            }
        }
    }

    private DeviceInfo? ResolveCaptureDevice(AudioEngine engine)
    {
        // With no selection, or no exact name match, null is passed to InitializeCaptureDevice.
        if (string.IsNullOrEmpty(_selectedDeviceId))
            return null;
        foreach (var dev in engine.CaptureDevices)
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
