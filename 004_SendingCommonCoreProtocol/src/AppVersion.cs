using Semver;

namespace Sending.Common.Core.Protocol;

/// <summary>
/// Semantic-version value type for app/protocol/feature version comparison.
/// Used for version data received from the wire.
/// </summary>
public sealed class AppVersion
{
    private readonly SemVersion _inner;

    private AppVersion(SemVersion inner)
    {
        _inner = inner;
    }

    public int Major => (int)_inner.Major;
    public int Minor => (int)_inner.Minor;
    public int Patch => (int)_inner.Patch;
    public string? Prerelease => _inner.Prerelease;
    public bool IsPrerelease => _inner.IsPrerelease;

    /// <summary>
    /// Checks compatibility against another version.
    /// Currently: same major version.
    /// </summary>
    public bool IsCompatibleWith(AppVersion other)
    {
        // Only the major number is compared, so 1.9.0 and 1.0.0-beta are compatible while 2.0.0
        // and 1.9.9 are not.
        return Major == other.Major;
    }

    /// <summary>
    /// Tries to parse a version string like "1.2.3" or "1.2.3-beta.1".
    /// Returns null for malformed input.
    /// </summary>
    public static AppVersion? TryParse(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;

        // SemVersionStyles.Any accepts loose forms such as a leading "v" or missing minor or patch
        // parts, so wire input need not be strictly semantic.
        if (!SemVersion.TryParse(version, SemVersionStyles.Any, out var parsed))
            return null;

        return new AppVersion(parsed);
    }

    public static AppVersion Parse(string version)
    {
        return TryParse(version)
            ?? throw new FormatException($"'{version}' is not a valid semantic version.");
    }

    public override string ToString() => _inner.ToString();

    /// <summary>
    /// Equality defers to SemVersion, so build metadata and prerelease labels take part in it.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is AppVersion other && _inner.Equals(other._inner);

    public override int GetHashCode() => _inner.GetHashCode();
}
