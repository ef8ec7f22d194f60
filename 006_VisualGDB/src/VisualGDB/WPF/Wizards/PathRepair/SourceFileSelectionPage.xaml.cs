/*
 * Provides the first page of a path repair wizard. It lists the source files named by the
 * breakpoints it is given, and the user picks one of them to troubleshoot. Initialize groups the
 * breakpoints by location text into FileEntry objects, counting the breakpoints for each file, and
 * clears any selection. The page therefore reports an error until SelectedFile is set.
 * Double-clicking a row asks the wizard to move on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.PathRepair
{
    /// <summary>
    /// Interaction logic for SourceFileSelectionPage.xaml
    /// </summary>
    internal partial class SourceFileSelectionPage : UserControl
    {
        public ControllerImpl Controller { get; }

        public SourceFileSelectionPage()
        {
            Controller = new ControllerImpl(this);
            this.InitializeComponent();
        }

        public class ControllerImpl : WPFWizardPageController
        {
            public ControllerImpl(UIElement control) : base(control, "Source File")
            {
            }

            public string Headline
            {
                get { return "VisualKernel could not set breakpoints in the source files shown below. This is usually caused by inconsistent path mappings between Windows and the target. This wizard will guide you through finding the correct path mapping an updating the project properties."; }
            }

            private PathRepairWizard.FileEntry[] _Files;

            public PathRepairWizard.FileEntry[] Files
            {
                get { return _Files; }
                set
                {
                    _Files = value;
                    OnPropertyChanged(nameof(Files));
                }
            }

            private PathRepairWizard.FileEntry _SelectedFile;

            public PathRepairWizard.FileEntry SelectedFile
            {
                get { return _SelectedFile; }
                set
                {
                    _SelectedFile = value;
                    OnPropertyChanged(nameof(SelectedFile));
                    RaiseInputsValidChangedEvent();
                }
            }

            public override string CheckInputsAndReturnErrorIfAny()
            {
                if (SelectedFile == null)
                    return "Please select a file to begin troubleshooting";
                return base.CheckInputsAndReturnErrorIfAny();
            }

            /// <summary>
            /// Breakpoints that are null or have an empty LocationText are skipped. GetOrInsert
            /// builds an entry from the first breakpoint seen at a location, and every breakpoint
            /// then increments that entry's count. For example, three breakpoints in a.c and one in
            /// b.c give two entries with counts 3 and 1, sorted by Path.
            /// </summary>
            public void Initialize(List<DebuggerSession.BreakpointManager.Breakpoint2> breakpoints)
            {
                var dictionary = new Dictionary<string, PathRepairWizard.FileEntry>();
                foreach (var bp in breakpoints)
                {
                    if (!string.IsNullOrEmpty(bp?.LocationText))
                        dictionary.GetOrInsert(bp.LocationText, f => new PathRepairWizard.FileEntry(bp)).BreakpointCount++;
                }

                Files = dictionary.Values.OrderBy(f => f.Path).ToArray();
                SelectedFile = null;
            }

            /// <summary>
            /// Goes through the wizard's next-or-finish request instead of advancing directly.
            /// </summary>
            public void HandleDoubleClick()
            {
                RequestNextOrFinish();
            }
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Controller.HandleDoubleClick();
        }
    }
}
