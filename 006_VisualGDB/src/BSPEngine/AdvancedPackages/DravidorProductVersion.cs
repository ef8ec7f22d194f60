/*
 * Packs a version's major, minor and patch numbers into one int and converts it to and from dotted
 * text. Major takes the top byte, minor the next byte, and patch the low 16 bits.
 */
using System;

namespace BSPEngine.AdvancedPackages
{
    public struct DravidorProductVersion
    {
        private readonly int _Value;
        private DravidorProductVersion(int value)
        {
            _Value = value;
        }

        public override string ToString()
        {
            // A patch of zero gives two-part text, so "1.2.0" parsed and printed comes back as
            // "1.2".
            int major = (_Value >> 24) & 0xff, minor = (_Value >> 16) & 0xff, patch = _Value & 0xffff;
            if (patch == 0)
                return string.Format("{0}.{1}", major, minor);
            return string.Format("{0}.{1}.{2}", major, minor, patch);
        }

        public int ToInt32() => _Value;
        public static DravidorProductVersion FromInt32(int value) => new DravidorProductVersion(value);
        /// <summary>
        /// Example: "1.2.3" gives (1&lt;&lt;24)|(2&lt;&lt;16)|3 = 16908291, and ToString turns that
        /// back into "1.2.3". Any other part count throws.
        /// </summary>
        public static DravidorProductVersion FromString(string value)
        {
            var bits = value.Split('.');
            if (bits.Length == 2)
                return new DravidorProductVersion((int.Parse(bits[0]) << 24) | (int.Parse(bits[1]) << 16));
            if (bits.Length == 3)
                return new DravidorProductVersion((int.Parse(bits[0]) << 24) | (int.Parse(bits[1]) << 16) | int.Parse(bits[2]));
            throw new Exception("Unsupported version format");
        }
    }
}
