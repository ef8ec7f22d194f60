/*
 * Checks how the project properties file's target line is read and rewritten. ReadTargetSdk turns
 * the number after "android-" into an int and gives 0 when there is no usable number.
 * WriteTargetSdk returns whether it rewrote an existing target line.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Projects
{
    public class ProjectTargetFileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own unique temporary
        /// file.
        /// </summary>
        readonly string m_File = Path.Combine(Path.GetTempPath(), "project-" + Guid.NewGuid().ToString("N") + ".properties");

        /// <summary>
        /// File.Delete does not throw when the file is missing, which matters for the test that
        /// never creates it.
        /// </summary>
        public void Dispose() => File.Delete(m_File);

        [Fact]
        public void TargetLineIsReadAndRewrittenInPlace()
        {
            // The spaces around '=' show that reading tolerates them.
            File.WriteAllLines(m_File, new[] { "# comment", "target = android-19", "proguard.config=x" });

            Assert.Equal(19, ProjectTargetFile.ReadTargetSdk(m_File));
            Assert.True(ProjectTargetFile.WriteTargetSdk(m_File, 23));

            // The rewritten line loses those spaces and becomes "target=android-23", while the
            // other lines stay in place and in order.
            Assert.Equal(new[] { "# comment", "target=android-23", "proguard.config=x" }, File.ReadAllLines(m_File));
            Assert.Equal(23, ProjectTargetFile.ReadTargetSdk(m_File));
        }

        /// <summary>
        /// A vendor target with no "android-" number and an empty number both read as 0.
        /// </summary>
        [Theory]
        [InlineData("target=Google Inc.:Google APIs:19")]
        [InlineData("target=android-")]
        public void FileWithoutANumberedTargetGivesZero(string line)
        {
            File.WriteAllLines(m_File, new[] { line });
            Assert.Equal(0, ProjectTargetFile.ReadTargetSdk(m_File));
        }

        [Fact]
        public void WritingNeedsAnExistingTargetLine()
        {
            // A missing file reads as 0, and writing to it fails without creating the file.
            Assert.Equal(0, ProjectTargetFile.ReadTargetSdk(m_File));
            Assert.False(ProjectTargetFile.WriteTargetSdk(m_File, 21));
            Assert.False(File.Exists(m_File));

            // A file with no target line is left untouched; the method does not append a new
            // target line.
            File.WriteAllLines(m_File, new[] { "sdk.dir=/opt/sdk" });
            Assert.False(ProjectTargetFile.WriteTargetSdk(m_File, 21));
            Assert.Equal(new[] { "sdk.dir=/opt/sdk" }, File.ReadAllLines(m_File));
        }
    }
}
