#pragma warning disable SA1515
#pragma warning disable SA1516
#pragma warning disable SA1636
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

#pragma warning disable SA1300
namespace Resto.Front.Api.MineNor {

    /// <summary>
    /// Build-time constants written by Nerdbank.GitVersioning. Edits here are lost when the file is
    /// regenerated. Because they are const, the values can be read without reflection on assembly
    /// attributes. GitCommitDate is static readonly because C# allows no DateTime constant, and its
    /// ticks are UTC. In AssemblyInformationalVersion, the text after + is the start of
    /// GitCommitId, and its 1.0.44 matches the first three parts of AssemblyFileVersion.
    /// ExcludeFromCodeCoverage keeps coverage tools from counting this class.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.5.107.25444")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class ThisAssembly {

        /// <summary>
        /// The version of the assembly.
        /// </summary>
        internal const string AssemblyVersion = "1.0.0.0";

        /// <summary>
        /// The informational version of the product.
        /// </summary>
        internal const string AssemblyInformationalVersion = "1.0.44+b2088335a3";

        /// <summary>
        /// The file version of the product.
        /// </summary>
        internal const string AssemblyFileVersion = "1.0.44.45576";

        /// <summary>
        /// The name of the assembly.
        /// </summary>
        internal const string AssemblyName = "Resto.Front.Api.MineNor";

        /// <summary>
        /// The title of the product.
        /// </summary>
        internal const string AssemblyTitle = "Resto.Front.Api.MineNor";

        /// <summary>
        /// The configuration the assembly is built for (e.g. Debug or Release).
        /// </summary>
        internal const string AssemblyConfiguration = "Release";

        /// <summary>
        /// The default namespace for types defined in this project.
        /// </summary>
        internal const string RootNamespace = "Resto.Front.Api.MineNor";

        /// <summary>
        /// The Git commit ID for the source code used to build this assembly.
        /// </summary>
        internal const string GitCommitId = "b2088335a3b12fec62655d42893fed8ef4796cb3";

        /// <summary>
        /// The Git commit date for the source code used to build this assembly.
        /// <br/>
        /// Format: yyyy-MM-dd hh:mm:ss zzz (that's from DateTimeOffset).
        /// </summary>
        internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639301585990000000, global::System.DateTimeKind.Utc);

        /// <summary>
        /// A value indicating whether this build was produced by a build server.
        /// </summary>
        internal const bool IsPublicRelease = true;

        /// <summary>
        /// A value indicating whether this build was produced from a git commit that is tagged for release.
        /// </summary>
        internal const bool IsPrerelease = false;
    }
}
#pragma warning restore SA1300
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
#pragma warning restore SA1636
#pragma warning restore SA1515
#pragma warning restore SA1516
