/*
 * Exercises the audio pieces on 960-sample frames, which are 20 ms of mono PCM at 48 kHz: codecs
 * by round trip, the jitter buffer by ordered pushes and pulls, the voice activity detector by
 * loud and quiet frames, and capture and playback against real devices. Each jitter buffer test
 * drives one buffer through a sequence whose later pulls depend on the state left by earlier ones.
 * The capture and playback tests need at least one input and one output device to be present.
 */
using Sending.Common.Audio;

namespace Sending.Tests;

public sealed class AudioTests
{
    /// <summary>
    /// A 440 Hz tone sampled at 48 kHz; phaseOffset starts at that sample index, so frame n built
    /// with n * 960 continues frame n - 1 without a jump in the wave.
    /// </summary>
    private static short[] Sine(double amplitude, int phaseOffset = 0) =>
        Enumerable.Range(phaseOffset, 960)
            .Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 48_000)))
            .ToArray();

    private static short[] Frame(short value) => Enumerable.Repeat(value, 960).ToArray();

    [Fact]
    public void OpusCompressesAndRestoresASineAndConcealsLoss()
    {
        using var codec = new OpusCodec();
        short[] decoded = [];
        // The encoder needs a few frames to settle; the last round trip is compared.
        for (var n = 0; n < 5; n++)
        {
            // The upper bound 1920 / 4 = 480 bytes is a quarter of the raw frame, since 960
            // samples of two bytes each make 1920 bytes.
            var encoded = codec.Encode(Sine(10_000, n * 960));
            Assert.InRange(encoded.Length, 1, 1920 / 4);
            decoded = codec.Decode(encoded);
        }

        Assert.Equal(960, decoded.Length);
        var expectedRms = VoiceActivityDetector.CalculateRms(Sine(10_000));
        // Lossy coding is judged by loudness, not by sample values: the decoded RMS must lie
        // within 30 percent of the source's.
        Assert.InRange(VoiceActivityDetector.CalculateRms(decoded), expectedRms * 0.7, expectedRms * 1.3);
        // With no packet to decode, a full 960-sample frame must still come back.
        Assert.Equal(960, codec.DecodeMissing().Length);
    }

    [Fact]
    public void PassthroughRoundTripsExactlyAndIgnoresOddByte()
    {
        using var codec = new PassthroughCodec();
        var pcm = Sine(12_345);
        var bytes = codec.Encode(pcm);
        // Raw PCM at two bytes per sample: 960 × 2 = 1920.
        Assert.Equal(1920, bytes.Length);
        Assert.Equal(pcm, codec.Decode(bytes));
        // Five bytes hold two whole samples and a spare byte, so only the first two samples come
        // back.
        Assert.Equal(pcm[..2], codec.Decode(bytes.AsSpan(0, 5)));
    }

    [Fact]
    public void JitterBufferReordersAfterPrebuffering()
    {
        var buffer = new JitterBuffer();
        buffer.Push(10, Frame(10));
        // One frame is not enough to start playing, so the first pull yields nothing.
        Assert.Null(buffer.Pull());
        buffer.Push(12, Frame(12));
        buffer.Push(11, Frame(11));
        Assert.Equal(10, buffer.Pull()![0]);
        Assert.Equal(11, buffer.Pull()![0]);
        Assert.Equal(12, buffer.Pull()![0]);
        Assert.Null(buffer.Pull());
    }

    [Fact]
    public void JitterBufferWaitsOutSmallGapsAndSkipsLargeOnes()
    {
        var buffer = new JitterBuffer();
        buffer.Push(0, Frame(0));
        buffer.Push(2, Frame(2));
        Assert.Equal(0, buffer.Pull()![0]);
        // Frame 1 never arrived; the buffer gives one empty pull for it rather than jumping
        // straight to 2.
        Assert.Null(buffer.Pull());
        Assert.Equal(2, buffer.Pull()![0]);

        buffer.Push(8, Frame(8));
        buffer.Push(9, Frame(9));
        // After 2 the buffer expects 3; a gap of five frames is skipped at once instead of waited
        // out.
        Assert.Equal(8, buffer.Pull()![0]);
        Assert.Equal(9, buffer.Pull()![0]);

        // A frame that arrives after its turn must not hold back the skip to a large gap.
        buffer.Push(7, Frame(7));
        buffer.Push(20, Frame(20));
        Assert.Equal(20, buffer.Pull()![0]);
    }

    [Fact]
    public void JitterBufferDropsLowestWhenFullAndResetsOnJump()
    {
        var buffer = new JitterBuffer(maxBufferFrames: 3);
        for (uint s = 0; s < 4; s++)
            buffer.Push(s, Frame((short)s));
        // Frame 0 was dropped; a gap of one is waited out, then 1 plays.
        Assert.Null(buffer.Pull());
        Assert.Equal(1, buffer.Pull()![0]);

        buffer.Push(100, Frame(100));
        // The jump from 1 to 100 makes the buffer prebuffer again, so a lone frame does not play
        // yet.
        Assert.Null(buffer.Pull());
        buffer.Push(101, Frame(101));
        Assert.Equal(100, buffer.Pull()![0]);

        // A sender that restarts its numbering lower is followed, not waited for.
        buffer.Push(0, Frame(0));
        buffer.Push(1, Frame(1));
        Assert.Equal(0, buffer.Pull()![0]);
    }

    [Fact]
    public void VoiceActivityHoldsForFifteenQuietFrames()
    {
        var vad = new VoiceActivityDetector();
        var quiet = Frame(100);
        // A constant frame of 100 stays below the activation level.
        Assert.False(vad.Analyze(quiet));
        Assert.True(vad.Analyze(Sine(10_000)));
        // After speech stops, the detector keeps reporting voice for exactly 15 more quiet frames,
        // and the 16th turns it off.
        for (var n = 0; n < 15; n++)
            Assert.True(vad.Analyze(quiet));
        Assert.False(vad.Analyze(quiet));
        Assert.False(vad.IsVoiceDetected);
    }

    [Fact]
    public void CaptureDeliversFramesFromListedDeviceUntilStop()
    {
        using var capture = new SoundFlowCapture();
        var device = capture.GetInputDevices().First();
        capture.SetDevice(device.Id);
        var frames = 0;
        var lengths = new HashSet<int>();
        using var gotFrames = new ManualResetEventSlim();
        capture.Start(frame =>
        {
            lock (lengths) lengths.Add(frame.Length);
            // The callback may run on a capture thread, so the counter and set are updated with
            // Interlocked and a lock.
            if (Interlocked.Increment(ref frames) >= 5) gotFrames.Set();
        });
        Assert.True(capture.IsCapturing);
        Assert.True(gotFrames.Wait(TimeSpan.FromSeconds(5)));
        capture.Stop();
        Assert.False(capture.IsCapturing);

        var afterStop = Volatile.Read(ref frames);
        Thread.Sleep(100);
        // A 100 ms wait with an unchanged count shows no callback runs after Stop returns.
        Assert.Equal(afterStop, Volatile.Read(ref frames));
        Assert.Equal([960], lengths);
    }

    [Fact]
    public void PlaybackTakesFramesOnListedDeviceAndRestarts()
    {
        using var playback = new SoundFlowPlayback();
        playback.SetDevice(playback.GetOutputDevices().First().Id);
        for (var round = 0; round < 2; round++)
        {
            playback.Start();
            for (var n = 0; n < 6; n++)
                playback.SubmitFrame(Sine(8_000, n * 960));
            playback.Stop();
        }
        // Submitting after Stop must not throw; the test has no other check here.
        playback.SubmitFrame(Sine(8_000));
    }
}
