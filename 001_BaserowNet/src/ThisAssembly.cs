using System.CodeDom.Compiler;

/// <summary>
/// Provides compile-time constants for the assembly.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The informational version of the assembly, including source revision and other metadata.
    /// </summary>
    internal const string AssemblyInformationalVersion = "0.1.16+d7a3f61d27";

    /// <summary>
    /// The version of the file.
    /// </summary>
    internal const string AssemblyFileVersion = "0.1.16.55203";

    /// <summary>
    /// The commit ID for the source revision.
    /// </summary>
    internal const string GitCommitId = "d7a3f61d27a3450aacaf2d38c3a313cd86661615";

    /// <summary>
    /// The date for the Git commit of the source revision, as a <see cref="global::System.DateTime" />.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638928715410000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The commit author date for the source revision, as a <see cref="global::System.DateTime" />.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(638928715410000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The root namespace of the project.
    /// </summary>
    internal const string RootNamespace = "Baserow.Net";

    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Baserow.Net";

    /// <summary>
    /// The name of the assembly, without version information.
    /// </summary>
    internal const string AssemblyTitle = "Baserow.Net";

    /// <summary>
    /// The version of the assembly.
    /// </summary>
    internal const string AssemblyVersion = "0.1.0.0";

    /// <summary>
    /// The build configuration of the assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// <see langword="true"/> if this is a pre-release version (alpha, beta, or release candidate).
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// <see langword="true" /> if this is a public pre-release version.
    /// </summary>
    internal const bool IsPublicRelease = true;
}
