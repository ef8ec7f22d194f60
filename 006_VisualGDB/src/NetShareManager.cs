/*
 * Lists, creates and deletes shares on the local computer, using Netapi32 calls together with the
 * net share command run through CommandRunner2. ListShares reads level 502 records from a buffer
 * the API allocates and turns them into ShareInfo objects, optionally converting each security
 * descriptor with SecurityDescriptorConverter. CreateShare runs net share and then confirms with
 * NetShareGetInfo that the share exists. DeleteShare calls NetShareDel and runs net share /delete
 * only if that fails. IsSafeShareName guards every command line built from a share name.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.ComponentModel;

internal class NetShareManager
{
    #region Constants and Enums
    /// <summary>
    /// Passed as prefmaxlen so NetShareEnum allocates one buffer large enough for all entries,
    /// which is why ListShares makes a single call with no resume loop.
    /// </summary>
    private const UInt32 MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
    private const Int32 SUCCESS = 0;
    public enum ShareType : uint
    {
        DiskTree = 0,
        PrintQueue = 1,
        Device = 2,
        Ipc = 3,
        Temporary = 0x40000000,
        Special = 0x80000000
    }
    #endregion //Constants and Enums

    #region DLL Imports
    [DllImport("Netapi32.dll",
        EntryPoint = "NetShareEnum",
        CharSet = CharSet.Unicode)]
    static extern int NetShareEnum(
        [MarshalAs(UnmanagedType.LPWStr)] string serverName,
        int level,
        ref IntPtr bufPtr,
        uint prefmaxlen,
        ref int entriesread,
        ref int totalentries,
        ref int resumeHandle);

    [DllImport("Netapi32.dll")]
    static extern int NetShareAdd(
        [MarshalAs(UnmanagedType.LPWStr)] string servername,
        Int32 level,
        ref ShareInfo502 buf,
        out int parm_err);

    [DllImport("Netapi32.dll",
            CharSet = CharSet.Unicode)]
    static extern int NetShareGetInfo(
        string strServer, // Server - local computer if NULL
        string strNetName, // sharename
        int iLevel,   // 2=everything but security descriptor
        ref IntPtr pBuffer); // Pointer to the buffer

    [DllImport("Netapi32.dll",
         CharSet = CharSet.Unicode)]
    static extern int NetApiBufferFree(
        IntPtr pBuf);

    [DllImport("Netapi32.dll", 
        CharSet = CharSet.Unicode)]
    static extern int NetShareDel(
        string strServer,
        string strNetName,
        int iReserved
        );

    #endregion //DLL Imports

    #region Structs & Classes

    /// <summary>
    /// Field order and LPWStr marshaling follow the level 502 record, so Marshal.SizeOf gives the
    /// stride between records in the enumeration buffer; reordering fields breaks ListShares.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ShareInfo502
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string NetName;
        public ShareType ShareType;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Remark;
        public int Permissions;
        public int MaxUses;
        public int CurrentUses;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        public IntPtr Password;
        public int Reserved;
        public IntPtr SecurityDescriptor;
    }

    public class ShareInfo
    {
        public string ShareName;
        public string LocalPath;
        public ShareType ShareType;
        public FileSecurity Security;

        public override string ToString()
        {
            return String.Format("{1} [{0}]", LocalPath, ShareName);
        }

    }



    #endregion //Structs & Classes

    #region Getting Shares
    static public List<ShareInfo> ListShares(bool getSecurityDescriptor = false)
    {
        List<ShareInfo> shares = new List<ShareInfo>();

        IntPtr pDataBuffer = IntPtr.Zero;

        int num_entries_read = 0;
        int num_total_entries = 0;
        int resume_handle = 0;

        // A null server means the local computer. Any failure returns an empty list, which looks
        // the same as having no shares.
        int result = NetShareEnum(null, 502, ref pDataBuffer, MAX_PREFERRED_LENGTH,
                  ref num_entries_read, ref num_total_entries, ref resume_handle);
        // Note: level=502 - caller supplies 502 in info param
        // pDataBuf is IntPtr so 502 struct in unmanaged memory
        if (result != SUCCESS)
            return new List<ShareInfo>();
        
        // The finally frees the buffer even if marshaling throws. PtrToStructure has already
        // copied the strings into managed strings, so the ShareInfo objects stay valid after the
        // free.
        try
        {
            int LifeTime = Marshal.SizeOf(typeof(ShareInfo502));
            long memOffset;
            IntPtr pMem;
            ShareInfo502 tmpBuffer;

            for (int i = 0; i < num_entries_read; i++)
            {
                // Record i starts at the buffer base plus i struct sizes; for example, the third
                // record (i = 2) starts two struct sizes past the base.
                memOffset = ((long)pDataBuffer + LifeTime * i);
                pMem = new IntPtr(memOffset);
                tmpBuffer = (ShareInfo502)Marshal.PtrToStructure(pMem, typeof(ShareInfo502));

                ShareInfo t = new ShareInfo {LocalPath=tmpBuffer.Path, ShareName=tmpBuffer.NetName, ShareType=tmpBuffer.ShareType};

                if (getSecurityDescriptor) {
                    try
                    {
                        // A null descriptor leaves Security null. Conversion errors are swallowed,
                        // so one unreadable descriptor does not drop the share from the list.
                        if (tmpBuffer.SecurityDescriptor != IntPtr.Zero)
                            t.Security = SecurityDescriptorConverter.ToFileSecurity(tmpBuffer.SecurityDescriptor);
                    }
                    catch { };
                }

                shares.Add(t);
            }
        }
        finally
        {
            // It's documented to call the NetApiBufferFree function rather than calling
            //  API CoTaskMemFree. 
            NetApiBufferFree(pDataBuffer);
        }

        return shares;
    }

    static public void DeleteShare(string shareName)
    {
        // Delete the share on the local computer
        // using the DLL call NetShareDel
        int error = NetShareDel(
                        null,      // Server - local computer if NULL
                        shareName, // sharename
                        0);      // reserved - must be 0

        // The net command is tried only when the API call failed and the name is safe. Its own
        // failure is only logged, so DeleteShare does not report whether the share is gone.
        if (error != 0 && IsSafeShareName(shareName))
        {
            string arg = String.Format("share {0} /delete /y", shareName);
            CommandRunner2.RunCommand("net", arg, true);
        }

	}
    
    static public void CreateShare(string path, string shareName)
    {
        //Create the share
        if (IsSafeShareName(shareName) && path != null && path.IndexOf('"') < 0)
        {
            // Builds, for example, share src="C:\src" /GRANT:Everyone,FULL. The path is quoted,
            // which is why paths containing a quote are rejected. The call waits for net to exit
            // so the check below sees the outcome.
            string arg = String.Format("share {0}=\"{1}\" /GRANT:Everyone,FULL", shareName, path);
            CommandRunner2.RunCommand("net", arg, true);
        }

        //	 Verify that the share was added to the LM database using the NetShareGetInfo 
        //   method.

        //	 Call the NetShareGetInfo function at level 502.
        IntPtr pBuf = IntPtr.Zero;
        // Runs even when the command was skipped, so an unsafe name or path throws a
        // Win32Exception unless a share with that name already exists.
        int iError = NetShareGetInfo(
                        null,      // server
                        shareName, // sharename
                        502,       // info level
                        ref pBuf); // return keeper

        // if NetShareGetInfo fails
        if (iError != 0)
                throw new System.ComponentModel.Win32Exception(iError);

        // NetShareApiBufferFree function releases the memory that the NetShareGetInfo function 
        // allocates.
        NetApiBufferFree(pBuf);

    }

    private static bool IsSafeShareName(string shareName)
    {
        // Rejects null, empty, and names containing a double quote, space or tab, since those
        // would change the net command line.
        return !string.IsNullOrEmpty(shareName) && shareName.IndexOfAny(new[] { '"', ' ', '\t' }) < 0;
    }
    #endregion //Getting Shares


}
