/*
 * Pairs a pack ID with its version, both kept as strings.
 */
using System;


namespace VisualGDB.Backend.Embedded.Keil
{
    public struct PackVersionRecord
    {
        public string ID;
		public string Version;
    }
}
