/*
 * Tests how a ProjectTemplate loaded from XML puts its alternate build and clean commands into a
 * default command line, depending on debug or release and on Windows or not. It also checks that
 * BuildSystemVariant sets IsCMake. The replacing methods are non-public, so the tests call them
 * through reflection.
 */
using System;
using System.Reflection;
using BSPEngine;
using VisualGDB.Wizard;
using Xunit;
using ZalmeZa.Commands;

namespace Core.Tests.Wizards
{
    public class ProjectTemplateTests
    {
        /// <summary>
        /// Reading args[0] after Invoke picks up the action whether the method assigns a new one to
        /// its parameter or changes the object passed in.
        /// </summary>
        static CommandLineAction Replace(ProjectTemplate template, string method, CommandLineAction action, bool isDebug, bool isWindows)
        {
            var args = new object[] { action, isDebug, isWindows };
            typeof(ProjectTemplate).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(template, args);
            return (CommandLineAction)args[0];
        }

        static CommandLineAction Make() => new CommandLineAction { Command = "make", Arguments = "all", WorkingDirectory = "/src" };

        [Fact]
        public void ATemplatesOwnBuildCommandsReplaceTheDefaultOnes()
        {
            var template = XmlTools.LoadObjectFromString<ProjectTemplate>(@"<ProjectTemplate>
  <AlternateBuildCommand><Command>ninja</Command><Arguments>-C build/debug</Arguments></AlternateBuildCommand>
  <AlternateBuildCommandRelease><Arguments>-C build/release</Arguments></AlternateBuildCommandRelease>
  <AlternateCleanCommand><Command>echo</Command><Arguments>nothing to clean</Arguments></AlternateCleanCommand>
  <BuildSystemVariant>cmake</BuildSystemVariant>
</ProjectTemplate>");

            // Debug takes Command and Arguments from AlternateBuildCommand, and WorkingDirectory,
            // which the template omits, keeps the default /src.
            var debug = Replace(template, "ReplaceBuildCommand", Make(), true, false);
            Assert.Equal("ninja", debug.Command);
            Assert.Equal("-C build/debug", debug.Arguments);
            Assert.Equal("/src", debug.WorkingDirectory);

            // Release gets only Arguments from AlternateBuildCommandRelease, so Command stays
            // make; fields missing from an alternate keep their defaults.
            var release = Replace(template, "ReplaceBuildCommand", Make(), false, false);
            Assert.Equal("make", release.Command);
            Assert.Equal("-C build/release", release.Arguments);

            // On Windows the clean command runs through cmd.exe with /c, followed by the command
            // and its arguments; elsewhere Command is the template's own.
            var clean = Replace(template, "ReplaceCleanCommand", Make(), false, true);
            Assert.Equal("cmd.exe", clean.Command);
            Assert.Equal("/c echo nothing to clean", clean.Arguments);
            Assert.Equal("echo", Replace(template, "ReplaceCleanCommand", Make(), true, false).Command);

            Assert.True(template.IsCMake);
        }

        [Fact]
        public void WithoutAlternateCommandsTheDefaultsStay()
        {
            var template = new ProjectTemplate();
            var action = Replace(template, "ReplaceBuildCommand", Make(), false, true);
            // With no alternates the action is left as it is, and CommandLine joins Command and
            // Arguments with a space.
            Assert.Equal("make all", action.CommandLine);
            Assert.False(template.IsCMake);
        }
    }
}
