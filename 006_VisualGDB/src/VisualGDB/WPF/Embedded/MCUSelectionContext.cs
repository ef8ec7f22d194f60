/*
 * Identifies the toolchain and the fixed BSP an MCU selection works against, with an optional
 * special MCU source that callers may assign later.
 */
using System.Windows;
using System.Xml.Serialization;

using BSPEngine;

namespace VisualGDB.WPF.Embedded
{
    public class MCUSelectionContext
    {
        public readonly LoadedToolchain Toolchain;
        public readonly LoadedBSP FixedBSP;
        public SpecialMCUSource SpecialSource;

        public MCUSelectionContext(LoadedToolchain toolchain, LoadedBSP fixedBSP)
        {
            Toolchain = toolchain;
            FixedBSP = fixedBSP;
        }

        public static bool AreEqual(MCUSelectionContext left, MCUSelectionContext right)
        {
            // Only Toolchain and FixedBSP are compared, using ==, and SpecialSource is ignored.
            // Two null contexts are equal, and so are a null context and one whose fields are both
            // null.
            return left?.Toolchain == right?.Toolchain && left?.FixedBSP == right?.FixedBSP;
        }
    }

}
