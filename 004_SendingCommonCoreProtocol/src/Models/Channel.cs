namespace Sending.Common.Core.Models;

/// <summary>
/// A channel as ServerStateDto carries it; settable so System.Text.Json can rebuild it.
/// </summary>
public sealed class Channel
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
