/*
 * Immutable snapshot of capture frame counts and average frame time.
 */
namespace Sending.Common.Audio;

/// <summary>
/// Value equality compares all three fields.
/// </summary>
public sealed record CaptureDiagnostics(
    long TotalFrames,
    long DroppedFrames,
    double AverageFrameTimeMs);
