using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;

internal partial class ProjectContext3
{
    /// <summary>
    /// Asks a project's subsystem how its toolchain is chosen. The subsystem registers the kind of
    /// target it builds for and the initial selection, and the selection controller for them
    /// becomes the result; it stays null when nothing was registered.
    /// </summary>
    public class IToolchainRegistrar
    {
        public AdvancedToolchainSelectionControl.Controller ResultController { get; private set; }

        public void Register(BuildTarget filter, DefaultSettings initialSelection)
        {
            ResultController = new AdvancedToolchainSelectionControl.Controller(filter, initialSelection);
        }

        /// <summary>
        /// The project builds with the toolchain that its build location macros name, so there is
        /// no toolchain to choose.
        /// </summary>
        public void SetBuildLocationMacros()
        {
            throw new ProjectOperationException("The toolchain of this project comes from its build location and cannot be changed here");
        }
    }
}
