/*
 * Keeps one in-memory object in step with an XML file under the user's application data folder.
 * Refresh reloads the file whenever its last write time differs from the one last seen, and hands
 * the result to the subclass through Store. Save writes what Produce returns and records the new
 * write time, so the cache's own write does not trigger a reload. Both run under syncRoot, and
 * each reload bumps a counter that Version exposes so callers can detect changed data.
 */
using System;
using System.IO;
using BSPEngine;
using System.Threading;

/// <summary>
/// This class implements a thread-protected singleton associated with a serializable object. 
/// When the associated file changes, the file is reloaded.
/// </summary>
public abstract class FileBackedCache<_Type>
{
    protected readonly object syncRoot = new object();
    readonly bool makeBackupCopies;
    readonly string filePath;
    /// <summary>
    /// MinValue means no file has been seen. It equals the value Refresh uses for a missing file,
    /// so a file that has never existed causes no Store call and no version change.
    /// </summary>
    DateTime lastWriteTime = DateTime.MinValue;
    int version;

    protected abstract void Store(_Type obj);
    protected abstract _Type Produce();

    protected FileBackedCache(string fileName, bool local = false, bool makeBackupCopies = true)
    {
        this.makeBackupCopies = makeBackupCopies;
        filePath = Path.Combine(Environment.GetFolderPath(local ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData), @"VisualGDB\" + fileName);
    }

    protected void Refresh()
    {
        lock (syncRoot)
        {
            DateTime dateTime = File.Exists(filePath) ? File.GetLastWriteTime(filePath) : DateTime.MinValue;
            if (dateTime == lastWriteTime)
                return;
            IncrementVersion();
            // Cleared before loading so that, if LoadObject throws, the next Refresh still sees a
            // mismatch and tries again.
            lastWriteTime = DateTime.MinValue;
            if (dateTime != DateTime.MinValue)
            {
                var val = XmlTools.LoadObject<_Type>(filePath);
                Store(val);
                lastWriteTime = File.GetLastWriteTime(filePath);
            }
            else
                Store(default(_Type));
        }
    }

    public int Version
    {
        get { Refresh(); return version; }
    }

    public virtual void Save()
    {
        lock (syncRoot)
        {
            if (makeBackupCopies)
            {
                try
                {
                    // The previous file is copied to a .old sibling first. Any failure here, such
                    // as there being no file yet on the first save, is ignored.
                    File.Copy(filePath, Path.ChangeExtension(filePath, ".old"), true);
                }
                catch
                {
                }
            }
            XmlTools.SaveObject(Produce(), filePath);
            lastWriteTime = File.GetLastWriteTime(filePath);
        }
    }

    protected void IncrementVersion()
    {
        // Interlocked, since a subclass can call this without holding syncRoot.
        Interlocked.Increment(ref version);
    }
}
