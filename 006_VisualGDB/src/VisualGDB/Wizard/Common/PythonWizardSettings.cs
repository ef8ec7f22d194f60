/*
 * Holds Python executable and include-directory paths plus a step-and-breakpoint support flag.
 */
namespace VisualGDB.Wizard.Common
{
    public class PythonWizardSettings
    {
        public string PythonExecutable, PythonIncludeDir;
        internal bool StepAndBreakpointSupport;
    }
}
