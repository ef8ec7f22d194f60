namespace VisualGDB.Interfaces
{
    /// <summary>
    /// Paths and options handed over when a test container is generated for a test executable.
    /// </summary>
    public class TestContainerGenerationContext
    {
        /// <summary>
        /// <para>The test executable.</para>
        /// </summary>
        public string OutputFile;

        /// <summary>
        /// <para>True if the coverage should be generated, false otherwise.</para>
        /// </summary>
        public bool GenerateCoverageReports;

        /// <summary>
        /// <para>Directory for the intermediate files.</para>
        /// </summary>
        public string IntDir;

        /// <summary>
        /// <para>The directory where the project file is stored.</para>
        /// </summary>
        public string ProjectDir;

        /// <summary>
        /// <para>The directory where the coverage reports will be saved.</para>
        /// </summary>
        public string CoverageReportDirectory;
    }
}
