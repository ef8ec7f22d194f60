/*
 * Shows an ESP-IDF project's unit tests as one node and handles the test commands on it. The
 * node's label and item path come from the TestsEntry, and MatchesSource accepts a new entry only
 * if its project and kind are the same. The nested handler enables each command for one test kind.
 * Enabling tests goes through Process, so that handlers for several selected nodes can be served
 * by a single SetEnabledUnitTests call.
 */
using MeldeTia.Tools;
using System;
using System.Linq;

internal class UnitTestNode : ProjectItemNode
{
	public TestsEntry TestSuite { get; private set; }

	public UnitTestNode(EspIdfCMakeSubsystem VSNode, TestsEntry tests) : base(VSNode, false)
	{
		Metadata = ProjectHost.ImageIndex.UnitTest;
		ShortName = "Unit Tests";
		// Only Disabled and Monitor kinds get a label suffix. All other kinds show plain "Unit
		// Tests".
		switch (tests.Kind)
		{
			case TestsEntry.TestKind.Disabled:
				ShortName += " (disabled)";
				break;
			case TestsEntry.TestKind.Monitor:
				ShortName += " (loading)";
				break;
		}
		Context = new UnitTestCommandHandler(VSNode, tests);
		TestSuite = tests;
		ItemPath = new FilePath("esp-idf://tests/" + tests.Project?.Title);
	}

	public override bool MatchesSource(object newSettings)
	{
		if (!(newSettings is TestsEntry tests))
			return false;

		// A change of project or kind makes the match fail, because the label and command handler
		// set up in the constructor depend on both.
		if (TestSuite != null)
		{
			if (TestSuite.Project != tests.Project)
				return false;

			if (TestSuite.Kind != tests.Kind)
				return false;
		}

		TestSuite = tests;
		return true;
	}

	private class UnitTestCommandHandler : CommandHandlerBase, IItemProcessor
	{
		readonly EspIdfCMakeSubsystem _Subsystem;
		readonly TestsEntry _Tests;

		public object CommandId => global::CommandId.UnitTests;

		public UnitTestCommandHandler(EspIdfCMakeSubsystem subsystem, TestsEntry tests)
		{
			_Subsystem = subsystem;
			_Tests = tests;
		}

		public bool? QueryCommandState(object command)
		{
			if (command is global::CommandId)
			{
				switch ((global::CommandId)command)
				{
					case global::CommandId.SwitchToTestConfiguration:
						// Each command is enabled for just one kind: switching needs Build,
						// enabling needs Disabled, and creating a test needs Flash.
						return _Tests.Kind == TestsEntry.TestKind.Build;
					case global::CommandId.EnableUnitTests:
						return _Tests.Kind == TestsEntry.TestKind.Disabled;
					case global::CommandId.CreateUnitTest:
						return _Tests.Kind == TestsEntry.TestKind.Flash;
				}
			}
			return null;
		}

		public void HandleCommand(CommandContext invoker, object command)
		{
			if (!(command is global::CommandId))
				return;

			switch ((global::CommandId)command)
			{
				case global::CommandId.SwitchToTestConfiguration:
					{
						var activeNode = HostHelpers.DefaultContext.ProjectRegistry.ProjectCollection.FindConfiguration(default(ConfigurationId)) ?? throw new Exception("Unable to locate active solution configuration");
						var testConfiguration = activeNode.NodeKind;
						// The test configuration keeps the active configuration's platform and
						// takes its name from GetTestConfigurationName.
						testConfiguration = new ConfigurationId(ProjectBase.GetTestConfigurationName(testConfiguration.Name), testConfiguration.Platform);
						if (!MessageDialogs.AskYesNo("This will switch the active solution configuration to '" + testConfiguration.Name + "'.\nTo get back to building/debugging the main project, switch the solution configuration back to '" + activeNode.NodeKind.Name + "'.\nProceed?", new object[0]))
							return;

						bool patched;
						// The project is checked and patched before the test configuration is
						// looked up, so the lookup sees any configuration the patch adds.
						UnitTestProjectPatcher.CheckAndPatchProject(_Subsystem, out patched);
						var testNode = HostHelpers.DefaultContext.ProjectRegistry.ProjectCollection.FindConfiguration(testConfiguration) ?? throw new Exception("Could not locate the '" + testConfiguration.Name + "' solution configuration. Please try deleting the .sln file and opening the project file directly. This will re-create the missing test configuration.");
						testNode.Save();
						return;
					}
				case global::CommandId.EnableUnitTests:
					{
						CommandHandlerBase[] handled;
						// Passes only this handler to Process, which enables tests for this
						// handler's project.
						Process(invoker, command, new CommandHandlerBase[] { this }, out handled);
						return;
					}
				case global::CommandId.CreateUnitTest:
					_Subsystem.ProjectModelCache.OnTargetChanged(_Tests.Project);
					return;
			}
		}

		public void Process(CommandContext invoker, object command, CommandHandlerBase[] handlers, out CommandHandlerBase[] handled)
		{
			handled = null;
			if (command is global::CommandId && (global::CommandId)command == global::CommandId.EnableUnitTests)
			{
				// Every UnitTestCommandHandler among the handlers is served by one
				// SetEnabledUnitTests call. All of them are returned as handled, and other handler
				// types are left alone.
				var testHandlers = handlers.OfType<UnitTestCommandHandler>().ToArray();
				_Subsystem.SetEnabledUnitTests(testHandlers.ArraySelect(h => h._Tests.Project), true);
				handled = testHandlers;
			}
		}
	}
}
