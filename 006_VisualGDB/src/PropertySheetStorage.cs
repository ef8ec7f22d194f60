/*
 * Stores one property sheet per host as an XML file named after the host ID, and provides a
 * per-file lock built on a named system mutex so separate processes take turns synchronizing.
 * Releasing the lock touches a timestamp file, and IsRecentlySynced compares its age with the
 * RedundantResyncTimeout setting so a caller can skip a repeat sync. Load and save report their
 * errors instead of throwing: load returns null and save does nothing.
 */
using BSPEngine;
using System;
using System.IO;
using System.Threading;

static class PropertySheetStorage
{
    public const string PropertySheetExtension = ".vgdbpropsheet";
    static string SubDirectory => Path.Combine(HostHelpers.UnnormalizedDataDirectory, "AutoPropertySheets\\PerHost");
    static string SyncDirectory => Path.Combine(HostHelpers.UnnormalizedDataDirectory, "AutoPropertySheets\\SyncTimestamps");
    /// <summary>
    /// The file name is the host identifier plus the extension, so two keys with the same
    /// Id share one file.
    /// </summary>
    static string GetPropertySheetPath(HostFormatter.HostIdentity key, string extension) => Path.Combine(SubDirectory, key.Id) + extension;

    /// <summary>
    /// Returns null for an invalid key, a missing file or a failed load; FilePath and AutoHostKey
    /// are not stored in the XML, so they are filled in after loading.
    /// </summary>
    public static VisualGDB.Backend.Subsystems.Settings.VisualGDBPropertySheet LoadPropertySheet(HostFormatter.HostIdentity key)
    {
        if (!key.IsValid)
            return null;
        try
        {
            var path = GetPropertySheetPath(key, PropertySheetExtension);
            if (!File.Exists(path))
                return null;
            var sheet = XmlTools.LoadObject<VisualGDB.Backend.Subsystems.Settings.VisualGDBPropertySheet>(path);
            sheet.FilePath = path;
            sheet.AutoHostKey = key;
            // An ID missing from the file gets a new GUID here, which is only stored if the sheet
            // is saved later.
            if (sheet.UniqueID == null)
                sheet.UniqueID = Guid.NewGuid().ToString();
            return sheet;
        }
        catch (Exception ex)
        {
            Logger.Errors.ReportException(ex, "Failed to load property sheet for " + key.Id);
            return null;
        }
    }

    public static void SavePropertySheet(HostFormatter.HostIdentity key, VisualGDB.Backend.Subsystems.Settings.VisualGDBPropertySheet sheet)
    {
        if (!key.IsValid || sheet == null)
            return;
        try
        {
            if (sheet.UniqueID == null)
                sheet.UniqueID = Guid.NewGuid().ToString();
            var path = GetPropertySheetPath(key, PropertySheetExtension);
            // Creating the directory first lets the first save for any host succeed.
            Directory.CreateDirectory(SubDirectory);
            XmlTools.SaveObject(sheet, path);
        }
        catch (Exception ex)
        {
            Logger.Errors.ReportException(ex, "Failed to save property sheet for " + key.Id);
        }
    }

    public static PropertySheetSyncLock AcquireSyncLock(string path) => new PropertySheetSyncLock(path);

    /// <summary>
    /// Use in a using block: the constructor blocks until no other holder has the mutex for the
    /// same file name, and Dispose releases it.
    /// </summary>
    public class PropertySheetSyncLock : IDisposable
    {
        string m_FileName;
        Mutex m_Mutex = null;
        string m_TimestampFile = null;

        public PropertySheetSyncLock(string filename)
        {
            m_FileName = filename;
            this.m_TimestampFile = Path.Combine(SyncDirectory, filename + ".timestamp");
            try
            {
                // The mutex name includes the file name, so only callers passing the same file
                // name wait on each other, across processes too.
                this.m_Mutex = new System.Threading.Mutex(false, "DravidorPropertySheetSync_" + filename);
                this.m_Mutex.WaitOne();
            }
            catch (Exception ex)
            {
                // A failure is only logged, and construction still completes.
                Logger.Silent.ReportException(ex, "Failed to acquire property sheet synchronization mutex");
            }
        }

        public void Dispose()
        {
            try
            {
                this.m_Mutex?.ReleaseMutex();
                this.m_Mutex?.Close();
            }
            catch (Exception ex)
            {
                Logger.Silent.ReportException(ex, "Failed to release property sheet synchronization mutex");
            }
            try
            {
                // A timeout of 0 turns timestamps off: none is written and IsRecentlySynced always
                // returns false.
                if (HostHelpers.AppServices.AppSettings.Common.SSH.RedundantResyncTimeout == 0)
                    return;
                Directory.CreateDirectory(SyncDirectory);
                // Only the file's write time matters; its content is empty and is never read.
                File.WriteAllText(this.m_TimestampFile, "");
            }
            catch (Exception ex)
            {
                Logger.Silent.ReportException(ex, "Failed to update property sheet synchronization timestamp");
            }
        }

        public bool IsRecentlySynced()
        {
            try
            {
                if (HostHelpers.AppServices.AppSettings.Common.SSH.RedundantResyncTimeout == 0)
                    return false;
                if (!File.Exists(m_TimestampFile))
                    return false;
                var lastWriteTime = File.GetLastWriteTime(m_TimestampFile);
                // With a timeout of 5000, a timestamp written 3 s ago gives 3000 ms and true, one
                // written 6 s ago gives false.
                var diff = DateTime.Now - lastWriteTime;
                var milliseconds = diff.TotalMilliseconds;
                if (milliseconds < HostHelpers.AppServices.AppSettings.Common.SSH.RedundantResyncTimeout)
                    return true; 
                return false;
            }
            catch
            {
                // Any error counts as not recently synced, so the caller syncs again.
                return false;
            }
        }
    }
}
