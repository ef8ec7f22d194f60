/*
 * Names a module found inside a kernel tree, taking its name from the file path when no explicit
 * internal name is stored.
 */
using System.IO;

namespace VisualGDB.LinuxKernel
{
    public struct InTreeKernelModule
    {
        public string PathRelativeToKernel;
        public string InternalModuleName;

        [System.Xml.Serialization.XmlIgnore]
        public string EffectiveInternalName
        {
            get
            {
                if (InternalModuleName != null)
                    return InternalModuleName;
                try
                {
                    // For "drivers/net/foo.ko" this gives "foo". Any exception from a malformed
                    // path gives null instead.
                    return Path.GetFileNameWithoutExtension(PathRelativeToKernel);
                }
                catch { return null; }
            }
        }

        public static int Compare(InTreeKernelModule left, InTreeKernelModule right)
        {
            // Matches the Comparison<T> signature, so it can sort module lists. A null name sorts
            // before any non-null one.
            return string.Compare(left.EffectiveInternalName, right.EffectiveInternalName);
        }


        public override string ToString()
        {
            return EffectiveInternalName ?? "(undefined)";
        }

    }

}
