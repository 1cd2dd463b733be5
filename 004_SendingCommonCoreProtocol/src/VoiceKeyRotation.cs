namespace Sending.Common.Core.Protocol;

public sealed class VoiceKeyRotation
{
    public Guid SenderId { get; set; }

    public Guid ChannelId { get; set; }

    /// <summary>
    /// One new channel key wrapped separately for each recipient.
    /// </summary>
    public Dictionary<Guid, byte[]> WrappedKeys { get; set; } = new();
}
