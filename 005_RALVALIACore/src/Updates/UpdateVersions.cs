/*
 * Determines and formats the running application version. Running prefers the file-version
 * attribute when it parses with at least three parts, otherwise it uses the assembly name version
 * or 2.0.0. Both sources pass through Normalize, which turns a missing build or revision (-1) into
 * 0.
 */
using System;
using System.Reflection;

namespace RALVALIA.Core.Updates;

public static class UpdateVersions
{
    public static Version Running(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // "1.2" parses with Build -1, so it falls through to the assembly name version.
        if (Version.TryParse(
                assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                out var actual) &&
            actual.Build >= 0)
        {
            return Normalize(actual);
        }

        return Normalize(assembly.GetName().Version ?? new Version(2, 0, 0));
    }

    /// <summary>
    /// Normalizes to the comparable four-part release shape with nonnegative components.
    /// </summary>
    public static Version Normalize(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        return new Version(
            version.Major,
            version.Minor,
            Math.Max(0, version.Build),
            Math.Max(0, version.Revision));
    }

    public static string Display(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        var normalized = Normalize(version);
        return normalized.Revision <= 0 ? normalized.ToString(3) : normalized.ToString(4);
    }
}
