using System;
using System.Linq;
using System.Reflection;
using Baserow.Net.Blazor.Services.Version.Interface;
using Baserow.Net.Blazor.Services.Version.Model;

namespace Baserow.Net.Blazor.Services.Version;

/// <summary>
/// Service for reading version information from the assembly.
/// </summary>
public class VersionService : IVersionService
{
    private readonly Assembly _assembly;
    private Assembly? _overrideAssembly;

    /// <summary>
    /// Initializes a new instance of the <see cref="VersionService"/> class.
    /// </summary>
    public VersionService()
    {
        // Falls back to the executing assembly when there is no entry assembly, so the field is
        // never null.
        _assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
    }

    /// <summary>
    /// Set an alternative assembly for version information.
    /// </summary>
    /// <param name="assembly">The assembly to use for version information.</param>
    public void SetVersionAssembly(Assembly assembly)
    {
        // Takes precedence over the default assembly for every later call.
        _overrideAssembly = assembly;
    }

    /// <summary>
    /// Gets the effective assembly for version information.
    /// </summary>
    /// <returns>The assembly containing version information.</returns>
    private Assembly GetEffectiveAssembly()
    {
        return _overrideAssembly ?? _assembly;
    }

    /// <summary>
    /// Gets the application version from the entry assembly.
    /// </summary>
    /// <returns>Version string.</returns>
    public string GetVersion()
    {
        return GetEffectiveAssembly().GetName().Version?.ToString() ?? "Unknown";
    }

    /// <summary>
    /// Gets the semantic version (without build metadata).
    /// </summary>
    /// <returns>Semantic version string.</returns>
    public string GetSemanticVersion()
    {
        var informationalVersion = GetInformationalVersion();
        // "1.2.3-beta+abc" gives "1.2.3-beta"; without a '+' the whole string is returned,
        // including "Unknown".
        return informationalVersion.Contains('+')
            ? informationalVersion.Split('+')[0]
            : informationalVersion;
    }

    /// <summary>
    /// Gets the informational version containing additional metadata.
    /// </summary>
    /// <returns>Informational version string.</returns>
    public string GetInformationalVersion()
    {
        return GetEffectiveAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "Unknown";
    }

    /// <summary>
    /// Gets the commit ID if available in the informational version.
    /// </summary>
    /// <returns>Commit ID or "Unknown" if not found.</returns>
    public string GetCommitId()
    {
        var informationalVersion = GetInformationalVersion();

        if (informationalVersion.Contains('+'))
        {
            // Extract commit ID after the '+' sign and limit to 8 characters
            var commitPart = informationalVersion.Split('+')[1];
            // Only the text between the first and second '+' is used, cut to 8 characters, e.g.
            // "1.0+abcdef123456" gives "abcdef12".
            return commitPart.Length > 8 ? commitPart.Substring(0, 8) : commitPart;
        }

        return "Unknown";
    }

    /// <summary>
    /// Gets comprehensive version information.
    /// </summary>
    /// <returns>Version information object.</returns>
    public VersionInfo GetVersionInfo()
    {
        var semanticVersion = GetSemanticVersion();

        return new VersionInfo
        {
            Version = GetVersion(),
            SemanticVersion = semanticVersion,
            InformationalVersion = GetInformationalVersion(),
            CommitId = GetCommitId(),
            BuildDate = GetBuildDate(),
            IsPrerelease = IsPrerelease(semanticVersion)
        };
    }

    private string GetBuildDate()
    {
        var dateAttribute = GetEffectiveAssembly()
            .GetCustomAttribute<AssemblyMetadataAttribute>();

        // Returns the current UTC time at the call, not the build time; the attribute read above
        // is not used.
        return $"{DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC";
    }

    private bool IsPrerelease(string version)
    {
        // Plain substring checks, so any "rc" or '-' anywhere in the string marks it as
        // prerelease.
        return version.Contains('-') ||
               version.Contains("alpha") ||
               version.Contains("beta") ||
               version.Contains("rc");
    }
}
