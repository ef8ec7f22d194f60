/*
 * Builds the "Unit Tests" tree node for one test configuration, together with its command handler.
 * The label gets a suffix from the configuration state. The handler enables each command only in
 * its matching state: switching the solution to the test configuration, enabling tests for all
 * selected nodes at once, or editing test settings.
 */
using System;
using System.Linq;
using MeldeTia.Tools;
using static ProjectConfigurations;

internal class TestsNode : ProjectItemBase
{
     public TestsNode(EspIdfCMakeSubsystem context, TestConfiguration configuration) : base(context, false)
     {
        c_6 = ProjectHost.ImageIndex.UnitTest;
        c1 = "Unit Tests";
        string suffix;
        // State a is labelled disabled and f loading; all other states leave the label plain.
        switch(configuration.c)
        {
            case TestConfiguration.b.a:
                suffix = " (disabled)";
                break;
            case TestConfiguration.b.f:
                suffix = " (loading)";
                break;
            default:
                suffix = null;
                break;
        }
        if (suffix != null)
            c1 += suffix;
        d_4 = new TestCommandHandler(context, configuration);
        Configuration = configuration;
        v = new FilePath("esp-idf://tests/" + configuration.a?.c_2);
    }

    public TestConfiguration Configuration { get; private set; }

    public override bool TryUpdate(object info)
    {
        var ti = info as TestConfiguration;
        // Other info types are refused, as are a different a (compared by reference) or a changed
        // state c; the label suffix is set only in the constructor, so a state change cannot be
        // applied in place.
        if (ti == null)
            return false;

        if(Configuration != null)
        {
            if ((object)Configuration.a != (object)ti.a)
                return false;

            if (Configuration.c != ti.c)
                return false;
        }

        Configuration = ti;
        return true;
    }


    private class TestCommandHandler : CommandHandlerBase, ICommandTarget
    {
        readonly EspIdfCMakeSubsystem context;
        readonly TestConfiguration configuration;

        public TestCommandHandler(EspIdfCMakeSubsystem context, TestConfiguration configuration)
        {
            this.context = context;
            this.configuration = configuration;
        }

        public object CommandKey => ItemCommand.UnitTestsMenu;

        public void Execute(CommandContext args, object item)
        {
            if (!(item is ItemCommand))
                return;

            switch((ItemCommand)item)
            {
                case ItemCommand.SwitchToTestConfiguration:
                    {
                        var current = IdeHost.h2.a1.b2_2.c_2(default(mg3)) ?? throw new Exception("Unable to locate active solution configuration");
                        mg3 testConfiguration = current.e;
                        // The test configuration name comes from IProjectHierarchyHost.m applied
                        // to the current name, keeping g; declining the message returns before
                        // lj.i or any switch.
                        testConfiguration = new mg3(IProjectHierarchyHost.m(testConfiguration.d), testConfiguration.g);
                        if (!MessageService.v("This will switch the active solution configuration to '" + testConfiguration.d + "'.\nTo get back to building/debugging the main project, switch the solution configuration back to '" + current.e.d + "'.\nProceed?", new object[0]))
                            return;
                        bool unused;
                        lj.i(context, out unused);
                        // The configuration is looked up only after lj.i has run; if it is still
                        // missing, the user is told to recreate the solution file.
                        var target = IdeHost.h2.a1.b2_2.c_2(testConfiguration) ?? throw new Exception("Could not locate the '" + testConfiguration.d + "' solution configuration. Please try deleting the .sln file and opening the project file directly. This will re-create the missing test configuration.");
                        target.a();
                        break;
                    }
                case ItemCommand.EnableUnitTests:
                    {
                        CommandHandlerBase[] handled;
                        // Routed through ExecuteForSelection with only this handler, so a single
                        // node takes the same path as a batch.
                        ExecuteForSelection(args, item, new CommandHandlerBase[] { this }, out handled);
                        break;
                    }
                case ItemCommand.EditTestSettings:
                    context.l.FindEditState(configuration.a);
                    break;
            }
        }

        public void ExecuteForSelection(CommandContext args, object item, CommandHandlerBase[] handlers, out CommandHandlerBase[] handled)
        {
            // Only EnableUnitTests is batched; handled stays null for every other command.
            handled = null;
            if (item is ItemCommand command && command == ItemCommand.EnableUnitTests)
            {
                // The configuration a of every selected test node is passed to context.r in one
                // call, and all those handlers are reported as handled.
                var selected = handlers.OfType<TestCommandHandler>().ToArray();
                context.r(selected.ArraySelect(h => h.configuration.a), true);
                handled = selected;
            }
        }

        /// <summary>
        /// Each command is enabled in exactly one state: SwitchToTestConfiguration in b,
        /// EnableUnitTests in a (disabled) and EditTestSettings in d.
        /// Null is returned for commands that are not ItemCommand.
        /// </summary>
        public bool? CanExecute(object item)
        {
            if (item is ItemCommand)
            {
                switch((ItemCommand)item)
                {
                    case ItemCommand.SwitchToTestConfiguration:
                        return configuration.c == TestConfiguration.b.b;
                    case ItemCommand.EnableUnitTests:
                        return configuration.c == TestConfiguration.b.a;
                    case ItemCommand.EditTestSettings:
                        return configuration.c == TestConfiguration.b.d;
                }
            }
            return null;
        }
    }
}
