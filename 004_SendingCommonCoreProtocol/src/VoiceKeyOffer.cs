namespace Sending.Common.Core.Protocol;

public sealed class VoiceKeyOffer
{
    /// <summary>
    /// Fixed discriminator used to tell offers apart from answers on the same route.
    /// </summary>
    public string MessageType { get; set; } = "offer";

    public Guid SenderId { get; set; }

    public Guid ChannelId { get; set; }

    /// <summary>65-byte uncompressed P-256 public point (0x04 || X || Y).</summary>
    public byte[] EphemeralPublicKey { get; set; } = Array.Empty<byte>();
}
