using System.Reflection;

namespace Sending.Common.Core.Protocol;

public static class SendingConstants
{
    public const int DefaultSignalPort = 7200;
    public const int DefaultVoicePort = 7201;

    public const int OpusSampleRate = 48000;

    public const int OpusChannels = 1;

    public const int OpusFrameSizeMs = 20;

    /// <summary>
    /// 960 samples is 20 ms at 48000 Hz (48000 × 0.02).
    /// </summary>
    public const int OpusFrameSize = 960;

    public const int MaxPacketSize = 4096;

    public const int MaxMessageLength = 4000;

    public const int MaxMessageHistoryCount = 200;

    public const string SignalHubPath = "/hub/signal";

    public const string VoiceHubPath = "/hub/voice";

    /// <summary>
    /// Text form of Version, which is the value ServerStateDto sends by default.
    /// </summary>
    public static string ProtocolVersion => Version.ToString();

    /// <summary>
    /// Version as reported by the build. Prefers the informational version
    /// of the assembly; if that is missing or cannot be parsed, a version is
    /// built from the assembly version components.
    /// </summary>
    private static AppVersion ParseAssemblyVersion()
    {
        // Informational versions may carry suffixes such as "+commit", which the Any style
        // tolerates.
        var attr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();

        if (attr is not null)
        {
            var parsed = AppVersion.TryParse(attr.InformationalVersion);
            if (parsed is not null) return parsed;
        }

        // Fallback: build a valid version from the assembly version fields.
        var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        // Build is -1 when the assembly version has only two parts, so it is clamped to 0; for 1.4
        // this yields "1.4.0".
        return AppVersion.Parse($"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}");
    }

    /// <summary>
    /// Computed once at type initialisation; keep this after the members it depends on are ready,
    /// since static initialisers run in textual order.
    /// </summary>
    public static AppVersion Version { get; } = ParseAssemblyVersion();
}
