using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text;
using System.ComponentModel;
using System.Security.Principal;

/// <summary>
/// Thin wrapper over the Windows networking (WNet) calls in mpr.dll; every failure surfaces as a
/// Win32Exception carrying the native error code.
/// </summary>
internal class NetworkConnection
{
    #region External Calls (mpr.dll)

    [DllImport("mpr.dll")]
    private static extern int WNetAddConnection2(
        [In] ref NetResource lpNetResource, 
        string lpPassword, 
        string lpUsername, 
        int dwFlags);

    [DllImport("mpr.dll")]
    private static extern int WNetCancelConnection2(
        string lpName,
        int dwFlags, 
        bool fForce);

    #endregion //External Calls

    #region Constants & Enums

    private const int CONNECT_UPDATE_PROFILE = 0x00000001;
    private const int CONNECT_UPDATE_RECENT = 0x00000008;
    private const int PreferredResourcesBufferSize = 4096;
    private const int ERROR_NO_MORE_ITEMS = 259;

    public enum ResourceScope : uint
    {
        Connected = 0x00000001,
        GlobalNet = 0x00000002,
        Remembered = 0x00000003,
        Recent = 0x00000004,
        Context = 0x00000005
    }

    #endregion //Constants & Enums

    #region Structs & Exceptions
    
    /// <summary>
    /// Code 1219 is the WNet result for a server already reached under different credentials;
    /// ConnectWithPrompt catches this type to offer a disconnect-and-retry.
    /// </summary>
    public class ConflictingCredentialsException : Win32Exception
    {
        public ConflictingCredentialsException()
            : base(1219){}
    }

	/// <summary>
	/// Field order and sequential layout must match the native NETRESOURCE, because
	/// EnumerateConnections reads this struct straight from the unmanaged buffer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NetResource
	{
		public ResourceScope      Scope;
		public ResourceType       Type;
		public ResourceDisplayType DisplayType;
		public ResourceUsage       Usage;
        public string       LocalName;
		public string       RemoteName;
		public string       Comment;
		public string       Provider;
	}

    /// <summary>
    /// Provides values that indicate the type of resource to be enumerated.
    /// </summary>
    public enum ResourceType : uint
    {
        /// <summary>
        /// Enumerate all resources.
        /// </summary>
        Any = 0x00000000,
        /// <summary>
        /// Enumerate disk resources.
        /// </summary>
        Disk = 0x00000001,
        /// <summary>
        /// Enumerate print resources.
        /// </summary>
        Print = 0x00000002,
        ReservedType = 0x00000008,
        Unknown = 0xFFFFFFFF
    }

    /// <summary>
    /// Provides values that indicate how the network object will be displayed to the user in a user interface.
    /// </summary>
    public enum ResourceDisplayType : uint
    {
        Generic = 0x00000000,
        Domain = 0x00000001,
        Server = 0x00000002,
        Share = 0x00000003,
        File = 0x00000004,
        Group = 0x00000005,
        Network = 0x00000006,
        Root = 0x00000007,
        ShareAdmin = 0x00000008,
        Directory = 0x00000009,
        Tree = 0x0000000A,
        NdsContainer = 0x0000000B
    }

    /// <summary>
    /// Provides values that indicate the usage of the network object.
    /// </summary>
    public enum ResourceUsage : uint
    {
        Connectable = 0x00000001,
        Container = 0x00000002,
        NoLocalDevice = 0x00000004,
        Sibling = 0x00000008,
        Attached = 0x00000010,
        All = 0x00000013,
        Reserved = 0x80000000
    }

    #endregion //Structs & Exceptions

    #region Connection Manangment

    /// <summary>
    /// Connects, and on a credentials conflict asks the user whether to drop every connection to
    /// the same computer and retry once; declining throws OperationCanceledException.
    /// </summary>
    static public void ConnectWithPrompt(string remoteComputer, string shareName, string user, string password, string driveMapping, bool driveMappingOnly)
    {
        try
        {
            ValidateConnection(remoteComputer, shareName, user, password, driveMapping, driveMappingOnly);
        }
        catch (ConflictingCredentialsException e)
        {
        	// The computer is already connected with other credentials.
        	// Clear the connections and try again.
            
        	if (MessageDialogs.AskWarning("{0}\nDo you want to disconnect all active connections to {1} and try again?",
                        new object[] { e.Message, remoteComputer })) 
			{
                // The connections are copied into a list first, so the enumeration handle is
                // finished and closed before any connection is cancelled.
                List<NetResource> newresources = new List<NetResource>();
                newresources.AddRange(EnumerateConnections());

                foreach (NetResource res in newresources)
                {
                    // This is a prefix match, so a computer named "srv" also matches connections
                    // to "srv2".
                    if (res.RemoteName.StartsWith(@"\\" + remoteComputer, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Mapped drives are cancelled by their letter; connections without a drive
                        // letter are cancelled by their UNC path.
                        if(res.LocalName != null)
                            CancelConnection(res.LocalName);
                        else
                            CancelConnection(res.RemoteName);
                    }
                }

				// The share itself may already be gone after the loop above, so a failure here is
				// ignored.
				try
				{
					CancelConnection(string.Format(@"\\{0}\{1}", remoteComputer, shareName));
				}
				catch {}

                // The retry is not guarded, so a second conflict escapes to the caller as
                // ConflictingCredentialsException.
                ValidateConnection(remoteComputer, shareName, user, password, driveMapping, driveMappingOnly);
            }
            else
                throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Connects to the share unless the drive is already mapped.
    /// Throws if the drive is mapped to another share.
    /// </summary>
    public static void ValidateConnection(string remoteComputer, string shareName, string user, string password, string driveMapping, bool driveMappingOnly)
    {
        string connectedServer;
        // Map the drive if requested
        //if no driveletter or driveletter doesn't exist
        if (string.IsNullOrEmpty(driveMapping) || string.IsNullOrEmpty(connectedServer = GetRemoteName(driveMapping)))
        {
            AddConnection(remoteComputer, shareName, user, password, driveMapping, driveMappingOnly);
            return;
        }
        else
        {
            // If it doesn't match the requested share, throw an exception
            string targetserver = String.Format(@"\\{0}\{1}", remoteComputer, shareName);

            // Case-insensitive comparison, so "\\SRV\Data" and "\\srv\data" count as the same
            // share and nothing is done.
            if (String.Compare(targetserver, connectedServer, true) != 0)
                throw new Exception(String.Format("The drive {0} is connected to {1}. \n Please disconnect that share first, before trying to reconnect.", driveMapping, connectedServer));
        }
    }

    /// <summary>
    /// Returns the name of the service mapped to a drive letter.
    /// Will return null if no connection exists.
    /// </summary>
    /// <param name="letter">the letter to get information about.</param>
    public static string GetRemoteName(string letter)
    {
        // The 4096-character buffer is far above the 128-character minimum the API requires; on
        // any nonzero result, including a too-small buffer, null is returned.
        StringBuilder sb = new StringBuilder(PreferredResourcesBufferSize);
        int size = sb.Capacity;
        int result = WNetGetConnection(letter, sb, ref size);

        // If error there is no computer connected to that letter
        if (result != 0)
            return null;

        string mc = sb.ToString();
        return mc;
    }

    public static void AddConnection(string remoteComputer, string shareName, string user, string password, string autoDriveMapping, bool driveMappingOnly)
    {
        string remoteName = String.Format(@"\\{0}\{1}", remoteComputer, shareName);
        NetResource netResource = new NetResource {Type = ResourceType.Disk, LocalName = autoDriveMapping, RemoteName = remoteName};

        // A null user becomes "guest", so the call never falls back to the current logon identity.
        if (user == null)
            user = "guest";

        // The flags ask for the connection to be remembered in the user profile and in the recent
        // list, plus the extra 0x1000 flag as given.
        int nResult = WNetAddConnection2(ref netResource, password, user, CONNECT_UPDATE_RECENT | CONNECT_UPDATE_PROFILE | 0x1000);    
        if (nResult == 1219)
            throw new ConflictingCredentialsException();
        if (nResult != 0)
            throw new System.ComponentModel.Win32Exception(nResult);
    }

    /// <summary>
    /// The name may be a drive letter or a UNC path; fForce true drops the connection even with
    /// open files.
    /// </summary>
    public static void CancelConnection(string driveLetter)
    {
        const int CONNECT_UPDATE_PROFILE = 0x0001;
        int nResult = WNetCancelConnection2(driveLetter, CONNECT_UPDATE_PROFILE, true);
        if (nResult != 0)
            throw new System.ComponentModel.Win32Exception(nResult);
    }

    /// <summary>
    /// This is a lazy iterator: the enumeration opens only when iteration starts and yields one
    /// resource per WNetEnumResource call.
    /// </summary>
    public static IEnumerable<NetResource> EnumerateConnections()
    {
        int resultEnum;
        IntPtr hEnum = new IntPtr();
        const int countFileToEnumerate = 1;
        int bufferSize = 65536;
        resultEnum = WNetOpenEnum(
            ResourceScope.Connected, 
            ResourceType.Disk, 
            ResourceUsage.All, IntPtr.Zero, ref hEnum);
        if (resultEnum != 0)
            throw new System.ComponentModel.Win32Exception(resultEnum);

        NetResource resource = new NetResource();
    
        IntPtr buffer = Marshal.AllocCoTaskMem(bufferSize);
        while (true)
        {
            int count = countFileToEnumerate;
            int size = bufferSize;
            resultEnum = WNetEnumResource(hEnum, ref count, buffer, ref size);
            // Handle and buffer are released on any nonzero result, both on normal end and on
            // error, before the method returns or throws.
            if (resultEnum != 0)
            {
                WNetCloseEnum(hEnum);
                Marshal.FreeCoTaskMem(buffer);
            }
            if (resultEnum == ERROR_NO_MORE_ITEMS)
                yield break;
            if (resultEnum != 0)
                throw new System.ComponentModel.Win32Exception(resultEnum);

            // The struct's strings point into the buffer and are copied during marshaling, so
            // reusing the buffer on the next call does not affect yielded values.
            resource = (NetResource) Marshal.PtrToStructure(buffer, typeof (NetResource));
            yield return resource;
        }
    }

    /// <summary>
    /// Keyed case-insensitively by UNC path; when duplicate paths exist, the later entry overwrites
    /// the earlier one.
    /// </summary>
    public static Dictionary<string, NetResource> GetConnectionsByName()
    {
        Dictionary<string, NetResource> connections = new Dictionary<string, NetResource>(StringComparer.InvariantCultureIgnoreCase);
        foreach (NetResource res in EnumerateConnections())
        {
            connections[res.RemoteName] = res;
        }
        return connections;
    }


    /// <summary>
    /// Retrieves the name of the network resource associated with a local device.
    /// </summary>
    /// <param name="lpLocalName">Pointer to a null-terminated string that specifies the name of the local device.</param>
    /// <param name="lpRemoteName">Pointer to a buffer that receives a null-terminated string containing the connection name. This buffer must be at least 128 characters long.</param>
    /// <param name="lpnLength">
    /// Pointer to a variable that specifies the size of the lpRemoteName buffer, in characters. 
    /// If the buffer is too small, the function fails and sets this variable to the required buffer size in characters.
    /// </param>
    /// <remarks>
    /// Minimum supported client: Windows 2000 Professional
    /// Minimum supported server: Windows 2000 Server
    /// Library: Use Mpr.lib.
    /// DLL: Requires Mpr.dll.
    /// </remarks>
    [DllImport("mpr.dll", CharSet = CharSet.Auto, SetLastError=true)]
    public static extern int WNetGetConnection(
        string lpLocalName,
        StringBuilder lpRemoteName,
        ref int lpnLength);

    [DllImport("mpr.dll")]
    private static extern int WNetOpenEnum(
        ResourceScope dwScope,
        ResourceType dwType,
        ResourceUsage dwUsage,
        IntPtr localReferenceNET,
        ref IntPtr phEnum
        );

    [DllImport("mpr.dll")]
    private static extern int WNetEnumResource(
        IntPtr hEnum,
        ref int lpcCount,
        IntPtr lpBuffer,
        ref int lpBufferSize
        );

    [DllImport("mpr.dll")]
    private static extern int WNetCloseEnum(IntPtr hEnum);

    #endregion

}
