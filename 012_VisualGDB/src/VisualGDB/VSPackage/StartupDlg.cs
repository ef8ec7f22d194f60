/*
 * Declares Visual Studio integration types: a tool window that builds its WPF content lazily and
 * caches it, and several COM-visible wizard classes. Each wizard class only fixes a GUID and
 * closes SolutionWizard over one implementation or settings type, so its behaviour comes from the
 * generic base.
 */
using System;
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage
{

    [Guid("83277F92-2F43-455D-AF0B-CCCFBF942A31")]
    public class TreeBrowserToolWindow : ToolWindowBase<TreeBrowserModel>
    {
        public TreeBrowserToolWindow() : base(GalleRio.GUI.ToolWindowIcon.Tree, "Tree Browser", () => new TreeBrowserModel(), false) { }

        /// <summary>
        /// Cached content; stays null until GetControl is called with create set to true, then the
        /// same instance is returned.
        /// </summary>
        private TreeBrowserModel control;

        /// <summary>Returns the window's content, creating it on first use when asked to.</summary>
        public override TreeBrowserModel GetControl(bool create)
        {
            // With create false and nothing cached, null is returned, so callers can check for
            // content without forcing it to be built.
            if (control == null && create)
                control = controlFactory();
            return control;
        }

        /// <summary>The content is WPF, so there is no WinForms control.</summary>
        protected override System.Windows.Forms.Control CreateWinFormsControl()
        {
            return null;
        }

        protected override System.Windows.FrameworkElement CreateWpfElement()
        {
            // Forces creation on first call and reuses the cached instance afterwards.
            return GetControl(true);
        }
    }

    /// <summary>
    /// ComVisible plus a fixed GUID exposes each wizard class to COM under that identifier, and the
    /// public parameterless constructor lets COM instantiate it.
    /// </summary>
    [ComVisible(true)]
    [Guid("792CDDD6-8BBD-46E0-AD6C-298C70841279")]
    public class CustomProjectWizard : SolutionWizard<VisualGDB.Wizard.Custom.CustomProjectWizardImpl>
    {
        public CustomProjectWizard() { }
    }

    [ComVisible(true)]
    [Guid("42FCD847-A4F3-4E6F-AF81-22508CE5A751")]
    public class EmbeddedProjectWizard : SolutionWizard<global::EmbeddedProjectWizard>
    {
        public EmbeddedProjectWizard() { }
    }

    [ComVisible(true)]
    [Guid("0EF8C6E0-06FD-40C3-8602-2F45E398A5D8")]
    public class LinuxProjectWizard : SolutionWizard<global::LinuxProjectWizard>
    {
        public LinuxProjectWizard() { }
    }

    [ComVisible(true)]
    [Guid("27D7376D-F486-42C9-97A3-43F8C8C47E72")]
    public class WindowsProjectWizard : SolutionWizard<WindowsProjectSettings>
    {
        public WindowsProjectWizard() { }
    }

    [ComVisible(true)]
    [Guid("BBEAF9D5-30C5-4BD8-962E-F4C057C57539")]
    public class ESPIDFProjectWizard : SolutionWizard<EspIdfProjectSettings>
    {
        public ESPIDFProjectWizard() { }
    }

    [ComVisible(true)]
    [Guid("AB7B798F-9649-4809-A63F-079D2EC26617")]
    public class ArduinoProjectWizard : SolutionWizard<ArduinoProjectSettings>
    {
        public ArduinoProjectWizard() { }
    }

    [ComVisible(true)]
    [Guid("10625EE1-FD5D-4740-95B7-192DE036AB59")]
    public class MbedProjectWizard : SolutionWizard<MbedProjectSettings>
    {
        public MbedProjectWizard() { }
    }
}
