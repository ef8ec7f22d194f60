/*
 * Writes a solution file with two projects to a temporary folder and checks that SolutionFile
 * finds a project by its full path and by its GUID. The full path is built from the folder and the
 * relative path in the Project line, and dependencies are read from the ProjectDependencies
 * section.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Build
{
    public class SolutionFileDependenciesTests
    {
        [Fact]
        public void ProjectsAreFoundByPathAndGuidWithTheirDependencies()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                string sln = Path.Combine(dir, "demo.sln");
                // Each Project line gives a type GUID, a name, a relative path and a project GUID,
                // and app's section lists lib's GUID on both sides of the equals sign.
                File.WriteAllText(sln, string.Join("\r\n", new[]
                {
                    "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"lib\", \"lib\\lib.vcxproj\", \"{11111111-1111-1111-1111-111111111111}\"",
                    "EndProject",
                    "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"app\", \"app\\app.vcxproj\", \"{22222222-2222-2222-2222-222222222222}\"",
                    "\tProjectSection(ProjectDependencies) = postProject",
                    "\t\t{11111111-1111-1111-1111-111111111111} = {11111111-1111-1111-1111-111111111111}",
                    "\tEndProjectSection",
                    "EndProject",
                    "Global",
                    "EndGlobal",
                }));

                var solution = new SolutionFile(sln);
                var app = solution.FindProjectByFullFilePath(Path.Combine(dir, "app", "app.vcxproj"));

                Assert.NotNull(app);
                Assert.Equal("app", app.Name);
                var dependency = Assert.Single(app.Dependencies);
                var lib = solution.FindProjectByGUID(dependency);
                Assert.NotNull(lib);
                // The relative path comes back exactly as written, backslash included.
                Assert.Equal("lib\\lib.vcxproj", lib.PathRelativeToSolutionFile);
                // lib has no ProjectDependencies section, so its list is empty rather than null.
                Assert.Empty(lib.Dependencies);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
