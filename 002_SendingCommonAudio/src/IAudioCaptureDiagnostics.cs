/*
 * Exposes the latest capture diagnostics and raises an event when they are updated.
 */
namespace Sending.Common.Audio;

public interface IAudioCaptureDiagnostics
{
    CaptureDiagnostics Diagnostics { get; }
    event Action<CaptureDiagnostics> DiagnosticsUpdated;
}
