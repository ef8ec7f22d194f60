/*
 * Runs an action list that references itself through ProjectActionRunner and checks that the
 * repeat is cut off with exactly one warning. The project comes from the settings text in
 * WindowsProjectSubsystemTests, and warnings are collected through the context's OutputReceived
 * event.
 */
using System.Collections.Generic;
using System.IO;
using VisualGDB;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using Xunit;

namespace Core.Tests.Projects
{
    public class ProjectActionRunnerTests : UnattendedHost
    {
        // An action list that references itself is run once; the nested reference is reported as a
        // warning and the outer list still succeeds.
        [Fact]
        public void AnActionListThatReferencesItselfIsNotEnteredAgain()
        {
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            File.WriteAllText(file, WindowsProjectSubsystemTests.Settings);
            // loop.xml's only action is a reference to loop.xml itself, given by a path relative
            // to the list.
            File.WriteAllText(Path.Combine(dir, "loop.xml"), @"<?xml version=""1.0""?>
<ReusableCustomActionList xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Actions>
    <CustomActionBase xsi:type=""ExternalActionListReference""><RelativePath>loop.xml</RelativePath></CustomActionBase>
  </Actions>
</ReusableCustomActionList>");

            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            using (var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            using (var runner = new ProjectActionRunner(context, alwaysLog: true))
            {
                var warnings = new List<string>();
                // The handler must be attached before RunActions, because the warning is raised
                // during that call.
                context.OutputReceived += (text, type) => { if (type == OutputLineType.Warning) warnings.Add(text); };

                // The outer reference uses a full path and the inner one a relative path, so the
                // runner must recognise both as the same list for the single warning to appear.
                Assert.True(runner.RunActions(new List<CustomActionBase> { new ExternalActionListReference { RelativePath = Path.Combine(dir, "loop.xml") } }));
                Assert.Contains("already running", Assert.Single(warnings));
            }
        }
    }
}
