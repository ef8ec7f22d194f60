/*
 * Holds the name of a blacklisted kernel source file and serializes as XML.
 */
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend;

namespace VisualGDB.LinuxKernel.AdvancedProjectSubsystem
{
    public class BlacklistedKernelSourceFile
    {
        public string Name;
    }
}
