/*
 * Event arguments that carry a source location and a flag, both fixed at construction;
 * TracedDataSelector raises GoToDefinition with them, passing false for the flag.
 */
using System;
using System.Web;
using VisualGDBExtensibility;
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
    public class GoToDefinitionEventArgs : EventArgs
    {
        public readonly FileAndLine Location;
        public readonly bool IsLocalPath;

        public GoToDefinitionEventArgs(FileAndLine loc, bool isLocalPath)
        {
            this.Location = loc;
            this.IsLocalPath = isLocalPath;
        }
    }
}
