/*
 * Plain data holder that pairs a ToolchainDefinition with its type, target, version, name and a
 * shared flag; it has no behavior.
 */
using MeldeTia.Tools;
using System;
using System.Web.UI;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.NewToolchainEngine
{
    public class CustomToolchain
    {
        public ToolchainDefinition Toolchain;
        public BSPEngine.ToolchainType Type;
        public string Target;
        public BSPEngine.ToolchainVersion Version;
        public string Name;
        public bool IsShared;
    }
}
