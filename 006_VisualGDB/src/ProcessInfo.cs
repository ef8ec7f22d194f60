/*
 * Holds one process's snapshot entry together with the extra details gathered for it during
 * enumeration, and exposes its name and ids as properties. The title and account name are stored
 * as given, except that a leading NT AUTHORITY prefix is trimmed. SessionId is not stored but is
 * asked of the system on every read.
 */
using System.Runtime.InteropServices;

internal partial class ProcessSnapshot
{
    public class ProcessInfo
    {
        public readonly ProcessEntry processEntry;
        /// <summary>
        /// Set by the snapshot to true only when the OS is 64-bit and the process is not running
        /// under WOW64.
        /// </summary>
        public readonly bool isWow64;
        public readonly bool debuggerPresent;
        public readonly string windowTitle;
        public readonly string userName;

        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(int processId, out int sessionId);

        public ProcessInfo(ProcessEntry processEntry, bool isWow64, bool debuggerPresent, string windowTitle, string userName)
        {
            this.processEntry = processEntry;
            this.isWow64 = isWow64;
            this.debuggerPresent = debuggerPresent;
            this.windowTitle = windowTitle;
            this.userName = userName;
            // Strips the 13-character prefix, so "NT AUTHORITY\SYSTEM" becomes "SYSTEM"; a null
            // name is kept as null.
            if (this.userName != null && this.userName.StartsWith("NT AUTHORITY\\"))
                this.userName = this.userName.Substring(13);
        }

        #region ExeFileName
        public string ExeFileName
        {
            get
            {
                return this.processEntry.ExeFile;
            }
        }
        #endregion

        #region ProcessId
        public int ProcessId
        {
            get
            {
                return this.processEntry.ProcessId;
            }
        }
        #endregion

        #region SessionId
        public int SessionId
        {
            get
            {
                int sessionId;
                // Returns -1 when the system lookup fails instead of throwing.
                if (!ProcessIdToSessionId(this.ProcessId, out sessionId))
                    return -1;
                return sessionId;
            }
        }
        #endregion

        #region ParentProcessId
        public int ParentProcessId
        {
            get
            {
                return (int)this.processEntry.ParentProcessId;
            }
        }
        #endregion
    }
}
