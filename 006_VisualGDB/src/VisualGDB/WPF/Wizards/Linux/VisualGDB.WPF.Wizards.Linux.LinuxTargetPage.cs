using IO = System.IO;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux
{
    /// <summary>
    /// Lets the user specify the Linux target
    /// </summary>
    internal partial class LinuxTargetPage : UserControl
    {
        /// <summary>
        /// Controller for the page that lets the user choose the Linux target
        /// </summary>
        public partial class ControllerImpl : WPFWizardPageController
        {
            /// <summary>
            /// This method is called when the page is shown to the user
            /// </summary>
            public override void PreparePage(PageBase.ActivationMode activationMode)
            {
                // Only new pages restore the saved choice, so returning to the page keeps what the
                // user picked.
                if (activationMode == PageBase.ActivationMode.Initialize)
                {
                    // The stored value maps 1 to building on Windows, 2 to the Linux subsystem,
                    // and anything else, including a missing value read as 0, to building on
                    // Linux.
                    int crossCompile = _GeneralRegKey.GetIntValue("CrossCompile", 0);
                    if (crossCompile == 1)
                        BuildOnWindows = true;
                    else if (crossCompile == 2)
                        UseLXSS = true;
                    else
                        BuildOnLinux = true;
                }

                // Runs after the build mode is set, so the debugging scheme reflects the restored
                // choice.
                UpdateDebuggingScheme();

                var val = _RegKey.GetDefaultValue() as string;
                // Preselects the remembered build machine only when one was saved as a string.
                if (val != null)
                    _Control.rheBuildComputer.TrySelectMatchingEntry(val);

                base.PreparePage(activationMode);
                RaiseUpdatePageVisibilityEvent();
            }
        }
    }
}
