/*
 * Bundles a BSP filter string with a device ID regex; both are set once by the constructor and are
 * read-only afterwards.
 */
using System.Text.RegularExpressions;

namespace VisualGDB.WPF.Embedded
{
    public class MCUFilters
    {
        public readonly string BSPFilter;
        public readonly Regex DeviceIDRegex;

        public MCUFilters(string bSPFilter, Regex deviceIDRegex)
        {
            BSPFilter = bSPFilter;
            DeviceIDRegex = deviceIDRegex;
        }
    }
}
