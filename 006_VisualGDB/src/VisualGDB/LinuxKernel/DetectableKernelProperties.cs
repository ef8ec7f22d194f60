/*
 * Gathers kernel facts found on a remote machine and copies them into a KernelRelease once they
 * are known. Complete reports whether the version strings, ELF platform ID and remote source
 * directory are all present. The IntelliSense profile and Complete are excluded from XML
 * serialization, so a saved copy must be rescanned to get the profile back.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

namespace VisualGDB.LinuxKernel
{
    public class DetectableKernelProperties
    {
        public KernelVersion Version;
        public ushort ELFPlatformID;
        public string RemoteSourceDirectory;
        public List<InTreeKernelModule> IndexedModulesRelativeToKernel = new List<InTreeKernelModule>();

        [System.Xml.Serialization.XmlIgnore]
        public JalsaVioIndex.ScanResult IntelliSenseProfile;
        public long KernelFileTimestamp;

        [System.Xml.Serialization.XmlIgnore]
        public bool Complete
        {
            get
            {
                if (string.IsNullOrEmpty(Version.Version) || string.IsNullOrEmpty(Version.Release))
                    return false;
                if (ELFPlatformID == 0)
                    return false;
                // Only null counts as missing here, so an empty directory string still passes.
                if (RemoteSourceDirectory == null)
                    return false;
                return true;
            }
        }

        public void SaveToRelease(KernelRelease release)
        {
            release.Version = Version;
            release.BuildSourceDirectory = RemoteSourceDirectory;
            // ToArray makes a new array of struct copies, so later changes to this list do not
            // reach the release.
            release.IndexedModules = IndexedModulesRelativeToKernel.ToArray();
            release.ELFPlatformID = ELFPlatformID;
            release.IntelliSenseProfile = IntelliSenseProfile;
            release.KernelFileTimestamp = KernelFileTimestamp;
        }
    }
}
