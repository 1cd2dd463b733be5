/*
 * Bundles a server snapshot: name, description, channels, online and offline users, and voice
 * users keyed by channel Guid, plus a user id and token.
 */
using Sending.Common.Core.Models;

namespace Sending.Common.Core.Protocol;

public sealed class ServerStateDto
{
    public string ServerName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to this build's assembly version string.
    /// </summary>
    public string ProtocolVersion { get; set; } = SendingConstants.ProtocolVersion;

    public List<Channel> Channels { get; set; } = new();

    public List<User> OnlineUsers { get; set; } = new();

    public List<User> OfflineUsers { get; set; } = new();

    public Dictionary<Guid, IReadOnlyCollection<User>> VoiceChannelUsers { get; set; } = new();

    public Guid UserId { get; set; }

    public string UserToken { get; set; } = string.Empty;
}
