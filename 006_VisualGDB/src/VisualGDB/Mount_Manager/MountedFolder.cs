/*
 * Plain data classes with public fields, shaped for XmlSerializer, describing SMB shares and
 * mounts for one remote host; Windows and Unix share types each extend a common path-and-name base
 * with their own credential or drive field.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Management;

namespace VisualGDB.Mount_Manager
{
    public class MountedFolder
    {
        public string ShareName;
        public string MountPoint;
    }

    public class SharedFolderBase
    {
        public string FolderPath, ShareName;
    }

    public class SharedWindowsFolder : SharedFolderBase
    {
        public string UserName;
        public byte[] EncryptedSavedPassword;
    }

    public class SharedUnixFolder : SharedFolderBase
    {
        public string LocalNetworkDrive;
    }

    public class SMBSettingsForRemoteHost
    {
        /// <summary>
        /// The list fields start empty rather than null on a new instance.
        /// </summary>
        public List<SharedUnixFolder> SharedFolders = new List<SharedUnixFolder>();
        public string HostName;
        public string AddressForLocalMachine;
        public List<MountedFolder> MountedFolders = new List<MountedFolder>();        
        public string SMBUserName;
        public byte[] EncryptedSavedPassword;
        /// <summary>
        /// XmlSerializer skips this field, so it is neither written nor restored and stays null
        /// after loading until code assigns it.
        /// </summary>
        [XmlIgnore]
        public string XMLFileName;
    }
}
