using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.TestEngine
{
	public partial class DiscoveryContext
	{
		/// <summary>
		/// A test project loaded from its test container file (.vgdbtestcontainer) for a test run:
		/// the project settings it names, the debugging info and test target it records, and the
		/// project context the tests are discovered through (disposed with this object).
		/// </summary>
		internal class LoadedTestProject : IDisposable
		{
			public readonly string Identifier;
			public readonly VisualGDBTestContainer Container;
			public readonly IDELevelProjectInfoForDebugging ProjectInfoForDebugging;
			public readonly UnitTestTargetInfo Project;
			readonly ProjectContext4 _Context;
			readonly IDELevelProjectInfoForBuilding _BuildInfo;
			readonly TestFrameworkDefinition _Framework;

			public LoadedTestProject(string identifier, VisualGDBTestContainer container, ProjectContext4 context, IDELevelProjectInfoForBuilding buildInfo, TestFrameworkDefinition framework)
			{
				Identifier = identifier;
				Container = container;
				ProjectInfoForDebugging = container.ExtendedInfo;
				Project = container.Target;
				_Context = context;
				_BuildInfo = buildInfo;
				_Framework = framework;
			}

			/// <summary>
			/// The unit tests the test framework's discoverers find in the built binary (with the
			/// attributes its attribute discoverers add), then the integration tests of the
			/// container's test set files. A test found twice under one name is listed once.
			/// </summary>
			public List<TestCaseInfo> DiscoverUnitTests()
			{
				var result = new List<TestCaseInfo>();
				var names = new HashSet<string>();
				string binary = ProjectInfoForDebugging?.TargetPath ?? Project?.RawPath;
				var platform = _Context?.ResolveUnitTestInfo(_Framework, Project)?.Platform;
				if (platform != null && !string.IsNullOrEmpty(binary) && File.Exists(binary))
				{
					var ctx = new DiscoveryContext(binary, _BuildInfo, false);
					foreach (var discoverer in (platform.TestDiscoverers ?? new TestDiscoverer[0]).Concat(platform.AdvancedTestDiscoverers ?? new TestDiscoverer[0]))
						discoverer.DiscoverTests(ctx, null);
					var tests = ctx.Tests.Where(t => names.Add(t.UniqueName ?? t.DisplayName ?? "")).ToList();
					foreach (var attributeDiscoverer in platform.AttributeDiscoverers ?? new TestAttributeDiscoverer[0])
						attributeDiscoverer.DiscoverAttributes(ctx, tests);
					result.AddRange(tests);
				}

				foreach (var file in Container.TestSetFiles ?? new string[0])
				{
					var set = XmlTools.LoadObject<VisualGDBTestSet>(file, HostHelpers.HostTypes);
					// The test set file's name groups its tests.
					string category = Path.GetFileNameWithoutExtension(file);
					foreach (var test in set?.Tests ?? Enumerable.Empty<VisualGDBTestSet.Test>())
					{
						string uniqueName = category + "." + test.Name;
						if (names.Add(uniqueName))
							result.Add(new TestCaseInfo { UniqueName = uniqueName, DisplayName = test.Name, Category = category, TestDefinition = test, SourceFile = file });
					}
				}
				return result;
			}

			public void Dispose()
			{
				_Context?.Dispose();
			}
		}

		/// <summary>
		/// Loads the test project whose test container file is at containerPath. The project
		/// settings, build info and test framework are read from what the container names unless
		/// given; the project context is made from the settings for the discovery.
		/// </summary>
		internal static LoadedTestProject Instantiate(string containerPath, VisualGDBProjectSettings2 settings, IDELevelProjectInfoForBuilding buildInfo, TestFrameworkDefinition framework)
		{
			if (string.IsNullOrEmpty(containerPath))
				throw new ArgumentException("Test container path not specified");
			string fullPath = Path.GetFullPath(containerPath);
			var container = XmlTools.LoadObject<VisualGDBTestContainer>(fullPath, HostHelpers.HostTypes) ?? throw new Exception("Cannot load the test container " + fullPath);
			if (settings == null)
			{
				if (string.IsNullOrEmpty(container.SettingsFile))
					throw new Exception(fullPath + " names no project settings file");
				settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(container.SettingsFile));
			}
			buildInfo = buildInfo ?? new IDELevelProjectInfoForBuilding();
			var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.Default, buildInfo);
			return new LoadedTestProject(fullPath, container, context, buildInfo, framework);
		}

		/// <summary>
		/// Before a test run, makes the test framework the context reports the one the test
		/// target names (rather than the project's default), so the debug session and the test
		/// engine set up the same framework the tests were built with.
		/// </summary>
		internal static void InitializeCommonFirmware(UnitTestTargetInfo targetInfo, ProjectContext4 context)
		{
			if (context == null)
				throw new ArgumentNullException(nameof(context));
			context.UseTestFramework(context.ResolveUnitTestInfo(null, targetInfo));
		}
	}
}
