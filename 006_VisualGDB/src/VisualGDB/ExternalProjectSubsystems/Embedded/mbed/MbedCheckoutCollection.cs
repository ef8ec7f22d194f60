/*
 * Lists mbed checkouts by ID and location, and defines how a project refers to one of them.
 */
using System.Xml.Serialization;
using Microsoft.Win32;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    public class MbedCheckoutCollection
    {
        public CheckoutInstance[] Checkouts;

        public class CheckoutReference
        {
            public string ID, RelativePath;
            /// <summary>
            /// A reference is valid when the ID or the relative path is non-empty, and either one
            /// is enough.
            /// </summary>
            public bool IsValid => !string.IsNullOrEmpty(ID) || !string.IsNullOrEmpty(RelativePath);
        }

        public struct CheckoutInstance
        {
            public string ID, Location;
        }
    }
}
