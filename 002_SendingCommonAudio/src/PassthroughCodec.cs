/*
 * Passes PCM through as its raw in-memory bytes, in the machine's byte order, so one 960-sample
 * mono frame becomes 1920 bytes. It keeps no state, so the reset and dispose methods do nothing.
 */
using System.Runtime.InteropServices;

namespace Sending.Common.Audio;

public sealed class PassthroughCodec : IVoiceCodec
{
    private const int FrameShorts = 960;
    private const int FrameBytes = FrameShorts * 2;

    public int FrameSize => FrameShorts;
    public int SampleRate => 48_000;
    public int Channels => 1;

    public byte[] Encode(ReadOnlySpan<short> pcm)
    {
        var bytes = new byte[pcm.Length * 2];
        Encode(pcm, bytes);
        return bytes;
    }

    public Span<byte> Encode(ReadOnlySpan<short> pcm, Span<byte> output)
    {
        var bytesWritten = pcm.Length * 2;
        // output needs at least pcm.Length * 2 bytes, or CopyTo throws.
        MemoryMarshal.AsBytes(pcm).CopyTo(output);
        return output[..bytesWritten];
    }

    public short[] Decode(ReadOnlySpan<byte> data)
    {
        var shorts = new short[data.Length / 2];
        Decode(data, shorts);
        return shorts;
    }

    public int Decode(ReadOnlySpan<byte> data, Span<short> pcm)
    {
        var samplesDecoded = data.Length / 2;
        // Cast drops a trailing odd byte, so 1921 bytes yield 960 samples, and pcm must hold that
        // many.
        MemoryMarshal.Cast<byte, short>(data).CopyTo(pcm);
        return samplesDecoded / Channels;
    }

    public short[] DecodeMissing()
    {
        return new short[FrameShorts];
    }

    public int DecodeMissing(Span<short> pcm)
    {
        // Silence stands in for a lost frame; a pcm span shorter than 960 samples makes the slice
        // throw.
        pcm[..FrameShorts].Clear();
        return FrameSize;
    }

    public void ResetEncoderState() { }
    public void Dispose() { }
}
