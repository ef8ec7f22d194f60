/*
 * Holds compile-time identity and version values, and derives a three-part engine version from the
 * four-part assembly version string on every property read.
 */
using System;

namespace VisualGDBVersion
{
    class Constants
    {
        public const string Copyright = "Copyright (c) 2012-2019 Dravidor OU";
        public const string CompanyName = "Dravidor OU";
        public const string ProductName = "VisualKernel";
        public const string UserFriendlyVisualKernelVersion = "3.1";
        public const string UserFriendlyVersion = "3.1";
        public const string BetaInformation = null;

        public const string VersionSuffix = "R9";
        public const string VisualKernelAssemblyVersion = "3.1.9.1";
        public const string AssemblyVersion = "3.1.9.1";

        /// <summary>
        /// Packs the major number into the top byte and the minor into the next byte, leaving the
        /// low 16 bits zero: (3 &lt;&lt; 24) | (1 &lt;&lt; 16) is 50397184.
        /// </summary>
        public const int VersionInt = (3 << 24) | (1 << 16);
        public const int LMVersionInt = VersionInt;
        public const int LMVersionOffset = 0;
        public const string LMVersionOffsetText = ".0";

        public const string JalsaVioIdentificationMacro = "__DRAVIDOR_JALSAVIO__";

        public static string EngineVersion
        {
            get
            {
                var parts = VisualKernelAssemblyVersion.Split('.');
                if (parts.Length > 3)
                    Array.Resize(ref parts, 3);
                return string.Join(".", parts);

            }
        }
    }
}
