using Sending.Common.Core.Protocol;

namespace Sending.Client.Services;

/// <summary>
/// The client's shared state, so every screen reads and changes the same settings.
/// </summary>
public interface IClientDataService
{
    AudioSettings AudioSettings { get; }
}
