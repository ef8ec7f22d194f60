/*
 * Holds a per-host property sheet as XML; only UniqueID and SynchronizedDirectories are written,
 * while AutoHostKey and FilePath are set after loading.
 */
using BSPEngine;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Settings
{
    public class VisualGDBPropertySheet
    {
        [XmlIgnore]
        public HostFormatter.HostIdentity AutoHostKey;
        [XmlIgnore]
        public string FilePath;
        public string UniqueID;
        public List<Project.SynchronizedDirectory> SynchronizedDirectories;
    }
}
