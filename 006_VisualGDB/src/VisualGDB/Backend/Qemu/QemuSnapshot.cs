/*
 * Describes a saved snapshot: its name, description, timestamp, tag and whether it is offline.
 */
using System;


namespace VisualGDB.Backend.Qemu
{
    public struct QemuSnapshot
    {
        public string Name, Description;
        public DateTime Timestamp;
        public string Tag;
        public bool IsOffline;
    }
}
