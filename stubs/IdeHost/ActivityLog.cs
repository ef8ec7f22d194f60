// Stands for the IDE's activity log (SVsActivityLog), the log file of the IDE's own start-up: its
// entries are written to the console's error stream.
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeHost
{
    public class ActivityLog : IVsActivityLog
    {
        public int LogEntry(uint actType, string pszSource, string pszDescription)
        {
            Console.Error.WriteLine("activity log: " + (__ACTIVITYLOG_ENTRYTYPE)actType + " " + pszSource + ": " + pszDescription);
            return 0;
        }

        /// <summary>
        /// The GUID, HRESULT and path variants fold their extra values into the description text.
        /// The IDE's activity log keeps them as separate fields of each entry.
        /// </summary>
        public int LogEntryGuid(uint actType, string pszSource, string pszDescription, Guid guid) => LogEntry(actType, pszSource, pszDescription + " " + guid.ToString("B"));
        public int LogEntryHr(uint actType, string pszSource, string pszDescription, int hr) => LogEntry(actType, pszSource, pszDescription + " hr=0x" + hr.ToString("x8"));
        public int LogEntryGuidHr(uint actType, string pszSource, string pszDescription, Guid guid, int hr) => LogEntry(actType, pszSource, pszDescription + " " + guid.ToString("B") + " hr=0x" + hr.ToString("x8"));
        public int LogEntryPath(uint actType, string pszSource, string pszDescription, string pszPath) => LogEntry(actType, pszSource, pszDescription + " " + pszPath);
        public int LogEntryGuidPath(uint actType, string pszSource, string pszDescription, Guid guid, string pszPath) => LogEntry(actType, pszSource, pszDescription + " " + guid.ToString("B") + " " + pszPath);
        public int LogEntryHrPath(uint actType, string pszSource, string pszDescription, int hr, string pszPath) => LogEntry(actType, pszSource, pszDescription + " hr=0x" + hr.ToString("x8") + " " + pszPath);
        public int LogEntryGuidHrPath(uint actType, string pszSource, string pszDescription, Guid guid, int hr, string pszPath) => LogEntry(actType, pszSource, pszDescription + " " + guid.ToString("B") + " hr=0x" + hr.ToString("x8") + " " + pszPath);
    }
}
