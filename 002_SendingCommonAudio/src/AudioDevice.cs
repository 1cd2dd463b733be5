/*
 * Immutable record describing one audio device and its host API.
 */
namespace Sending.Common.Audio;

/// <summary>
/// Records compare by value, so equal fields mean equal devices.
/// </summary>
public sealed record AudioDevice(
    string Id,
    string Name,
    bool IsDefault,
    string? HostApi = null);
