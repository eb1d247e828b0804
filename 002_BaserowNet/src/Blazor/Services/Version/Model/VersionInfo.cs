using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Baserow.Net.Blazor.Services.Version.Model;

/// <summary>
/// Represents comprehensive version information for an application
/// </summary>
public class VersionInfo
{
    /// <summary>
    /// Standard version number (e.g., "1.2.3")
    /// </summary>
    public string Version { get; set; } = string.Empty;
    
    /// <summary>
    /// Semantic version without build metadata (e.g., "1.2.3-alpha.1")
    /// </summary>
    public string SemanticVersion { get; set; } = string.Empty;
    
    /// <summary>
    /// Complete version string including build metadata (e.g., "1.2.3+build.123.sha")
    /// </summary>
    public string InformationalVersion { get; set; } = string.Empty;
    
    /// <summary>
    /// Git commit SHA or build identifier
    /// </summary>
    public string CommitId { get; set; } = string.Empty;
    
    /// <summary>
    /// Build date and time (UTC)
    /// </summary>
    public string BuildDate { get; set; } = string.Empty;
    
    /// <summary>
    /// Indicates if this is a pre-release version (alpha, beta, rc, etc.)
    /// </summary>
    public bool IsPrerelease { get; set; }
}
