namespace TORBEVIA.Pro.X2.Core
{
    /// <summary>
    /// Paths are set only inside the assembly, and any of them may be null.
    /// </summary>
    public class X2Environment
    {
        internal X2Environment()
        {
        }

        /// <summary>
        /// Gets root directory of program runtime environment.
        /// </summary>
        public string? RootDir { get; internal set; }

        /// <summary>
        /// Gets the absolute path of directory for program input files.
        /// </summary>
        public string? InputDir { get; internal set; }

        /// <summary>
        /// Gets the absolute path of directory to use for temporary files.
        /// </summary>
        public string? TempDir { get; internal set; }

        /// <summary>
        /// Gets the absolute path of directory for program output files.
        /// </summary>
        public string? OutputDir { get; internal set;  }
    }

}
