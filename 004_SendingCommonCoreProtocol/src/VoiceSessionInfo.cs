/*
 * Holds voice session details: port, user and channel, optional transport key and key id, and
 * channel peers.
 */
namespace Sending.Common.Core.Protocol;

public sealed class VoiceSessionInfo
{
    public int VoicePort { get; set; }

    public Guid UserId { get; set; }

    public Guid ChannelId { get; set; }

    public byte[]? TransportKey { get; set; }

    public uint TransportKeyId { get; set; }

    public List<Guid> PeersInChannel { get; set; } = new();
}
