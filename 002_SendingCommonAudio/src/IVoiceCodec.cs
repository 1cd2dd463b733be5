/*
 * Converts 16-bit PCM frames to encoded bytes and back, in allocating and caller-buffer forms, and
 * supplies frames for missing packets.
 */
namespace Sending.Common.Audio;

public interface IVoiceCodec : IDisposable
{
    int FrameSize { get; }
    int SampleRate { get; }
    int Channels { get; }
    byte[] Encode(ReadOnlySpan<short> pcm);
    Span<byte> Encode(ReadOnlySpan<short> pcm, Span<byte> output);
    short[] Decode(ReadOnlySpan<byte> data);
    int Decode(ReadOnlySpan<byte> data, Span<short> pcm);
    short[] DecodeMissing();
    int DecodeMissing(Span<short> pcm);
    void ResetEncoderState();
}
