/*
 * Wraps a Concentus Opus encoder and decoder fixed at 48 kHz mono with 960-sample, 20 ms frames.
 * The constructor tunes the encoder for speech with in-band error correction. The array overloads
 * delegate to the span overloads, and DecodeMissing asks the decoder to synthesize a frame when a
 * packet is absent.
 */
using Concentus;
using Concentus.Enums;

namespace Sending.Common.Audio;

public sealed class OpusCodec : IVoiceCodec
{
    private readonly IOpusEncoder _encoder;
    private readonly IOpusDecoder _decoder;
    private const int FrameShorts = 960;

    public int FrameSize => FrameShorts;
    public int SampleRate => 48_000;
    public int Channels => 1;

    public OpusCodec(int bitrate = 96_000, int complexity = 10)
    {
        _encoder = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = bitrate;
        _encoder.Complexity = complexity;
        _encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
        _encoder.UseInbandFEC = true;
        // Opus only adds in-band FEC data when the expected loss is above zero, so this value lets
        // UseInbandFEC take effect.
        _encoder.PacketLossPercent = 2;

        _decoder = OpusCodecFactory.CreateDecoder(SampleRate, Channels);
    }

    public byte[] Encode(ReadOnlySpan<short> pcm)
    {
        // The span is copied to an array because stack memory does not outlive the call; 4096
        // bytes caps one encoded packet.
        Span<byte> buffer = stackalloc byte[4096];
        var encoded = Encode(pcm, buffer);
        return encoded.ToArray();
    }

    public Span<byte> Encode(ReadOnlySpan<short> pcm, Span<byte> output)
    {
        // The frame size passed is always 960, so pcm must hold at least 960 samples.
        var bytesWritten = _encoder.Encode(pcm, FrameSize, output, output.Length);
        return output[..bytesWritten];
    }

    public short[] Decode(ReadOnlySpan<byte> opusData)
    {
        var buffer = new short[FrameShorts];
        int samplesDecoded = Decode(opusData, buffer);
        
        if (samplesDecoded != FrameSize)
        {
            var result = new short[samplesDecoded * Channels];
            Array.Copy(buffer, result, result.Length);
            return result;
        }
        
        return buffer;
    }

    public int Decode(ReadOnlySpan<byte> opusData, Span<short> pcm)
    {
        return _decoder.Decode(opusData, pcm, FrameSize, false);
    }

    public short[] DecodeMissing()
    {
        var pcm = new short[FrameShorts];
        DecodeMissing(pcm);
        return pcm;
    }

    public int DecodeMissing(Span<short> pcm)
    {
        // An empty packet makes the decoder estimate the lost frame rather than decode real audio.
        return _decoder.Decode([], pcm, FrameSize, true);
    }

    public void ResetEncoderState()
    {
        _encoder.ResetState();
    }

    public void Dispose()
    {
        _encoder.Dispose();
        _decoder.Dispose();
    }
}
