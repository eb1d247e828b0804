using Baserow.Net.Blazor.Services.Version.Model;

namespace Baserow.Net.Blazor.Services.Version.Interface;

/// <summary>
/// Service for reading version information from the assembly.
/// </summary>
public interface IVersionService
{
    /// <summary>
    /// Gets the application version.
    /// </summary>
    string GetVersion();

    /// <summary>
    /// Gets the semantic version (without build metadata).
    /// </summary>
    string GetSemanticVersion();

    /// <summary>
    /// Gets the informational version containing additional metadata.
    /// </summary>
    string GetInformationalVersion();

    /// <summary>
    /// Gets the commit ID if available in the informational version.
    /// </summary>
    string GetCommitId();

    /// <summary>
    /// Gets comprehensive version information.
    /// </summary>
    VersionInfo GetVersionInfo();
}
