/*
 * Flags a frame as voice when its RMS level reaches the threshold. The flag stays set for 15 more
 * quiet frames after the last loud one, and each loud frame restarts that count.
 */
namespace Sending.Common.Audio;

public sealed class VoiceActivityDetector
{
    private readonly float _threshold;
    private int _holdFrames = 0;
    private const int HoldFrameCount = 15;

    public VoiceActivityDetector(float threshold = 0.02f)
    {
        _threshold = threshold;
    }

    public bool IsVoiceDetected { get; private set; }

    public bool Analyze(ReadOnlySpan<short> pcmFrame)
    {
        var rms = CalculateRms(pcmFrame);
        if (rms >= _threshold)
        {
            _holdFrames = HoldFrameCount;
            IsVoiceDetected = true;
        }
        else if (_holdFrames > 0)
        {
            _holdFrames--;
            IsVoiceDetected = true;
        }
        else
        {
            IsVoiceDetected = false;
        }

        return IsVoiceDetected;
    }

    public static double CalculateRms(ReadOnlySpan<short> pcmFrame)
    {
        double sum = 0;
        for (int i = 0; i < pcmFrame.Length; i++)
        {
            // Dividing by 32768 scales samples to -1..1, so the default threshold of 0.02 matches
            // a steady amplitude of about 655.
            double sample = pcmFrame[i] / 32768.0;
            sum += sample * sample;
        }

        // An empty frame divides 0 by 0 and returns NaN, which never reaches the threshold, so
        // Analyze counts it as a quiet frame.
        return Math.Sqrt(sum / pcmFrame.Length);
    }
}
