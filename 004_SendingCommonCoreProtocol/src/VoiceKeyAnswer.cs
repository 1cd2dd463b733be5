namespace Sending.Common.Core.Protocol;

public sealed class VoiceKeyAnswer
{
    public string MessageType { get; set; } = "answer";

    public Guid SenderId { get; set; }

    public Guid ChannelId { get; set; }

    /// <summary>
    /// Same 65-byte uncompressed P-256 format as the offer's key.
    /// </summary>
    public byte[] EphemeralPublicKey { get; set; } = Array.Empty<byte>();

    /// <summary>Channel key wrapped for the offerer (<see cref="E2EEKeyExchange.WrappedKeySize"/> bytes).</summary>
    public byte[] WrappedChannelKey { get; set; } = Array.Empty<byte>();
}
