using Sending.Common.Core.Protocol;

namespace Sending.Client.Services;

/// <summary>
/// Holds the one AudioSettings instance in memory; registered as a singleton so screens share it.
/// </summary>
public sealed class ClientDataService : IClientDataService
{
    public AudioSettings AudioSettings { get; } = new();
}
