/*
 * Remembers each local file path's last seen write time and size, so callers can tell whether a
 * file is unchanged since it was last recorded. A cache is loaded with FromFile, queried and
 * updated through TestAndInsert, Remove and Reset, and written back with SaveToFile to the path it
 * was loaded from. Load and save failures are swallowed, and a failed load yields an empty cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;

namespace VisualGDB.Backend
{
  [Serializable]
  class SourceCache
  {
    [Serializable]
    public class Entry
    {
      public string FullLocalPath;
      public DateTime LastWriteTime;
      public long LastKnownSize;
    }

    /// <summary>
    /// NonSerialized keeps the path out of the saved data, so FromFile must assign it after
    /// reading.
    /// </summary>
    [NonSerialized]
    string _FileName;

    /// <summary>
    /// Private constructor; callers obtain instances through FromFile.
    /// </summary>
    SourceCache(string fn)
    {
      _FileName = fn;
    }

    public Dictionary<string, Entry> KnownFiles = new Dictionary<string, Entry>();

    public static SourceCache FromFile(string fn)
    {
      try
      {
        var f = new DataContractSerializer(typeof(SourceCache));
        using(var s = File.OpenRead(fn))
        {
          var ret = f.ReadObject(s) as SourceCache;
          // A stream holding some other type makes the cast give null, which is treated like a
          // failed load.
          if (ret == null)
            return new SourceCache(fn);

          ret._FileName = fn;
          return ret;
        }
      }
      catch
      {
        return new SourceCache(fn);
      }
    }

    public void SaveToFile()
    {

      bool irc = false;
      try
      {
        // Directory checks and creation ignore errors; if the folder is still missing, the write
        // below fails silently too.
        irc = Directory.Exists(Path.GetDirectoryName(_FileName));
      }
      catch
      {
      }

      if(!irc)
      {
        try
        {
          Directory.CreateDirectory(Path.GetDirectoryName(_FileName));
        }
        catch
        {
        }
      }

      try
      {
        var f = new DataContractSerializer(typeof(SourceCache));
        using (var s = File.Create(_FileName))
          f.WriteObject(s, this);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Returns true only when the path is already recorded with an identical write time and size.
    /// Otherwise it stores the new metadata and returns false, so an immediate second call for the
    /// same unchanged file returns true. A missing file makes FileInfo.Length throw, which returns
    /// false and records nothing.
    /// </summary>
    public bool TestAndInsert(string fn, OutputLineHandler outputLineHandler = null)
    {
      var newEntry = new Entry() { FullLocalPath = fn };

      try
      {
        var fi = new FileInfo(fn);
        newEntry.LastWriteTime = fi.LastWriteTime;
        newEntry.LastKnownSize = fi.Length;
        Entry oldEntry;

        if (KnownFiles.TryGetValue(fn, out oldEntry) && newEntry.LastWriteTime == oldEntry.LastWriteTime && newEntry.LastKnownSize == oldEntry.LastKnownSize)
          return true;

        if (outputLineHandler != null && DebugOutputFlags.IsVerbose)
        {
          // When both values changed, the write-time message takes precedence over the size
          // message.
          if (oldEntry == null)
            outputLineHandler(string.Format("\t{0} was previously not transferred and will be transferred now", fn), OutputMessageKind.Debug);
          else if (newEntry.LastWriteTime != oldEntry.LastWriteTime)
            outputLineHandler(string.Format("\t{0} has changed since last transfer (was {1}, now {2}) and will be retransferred", fn, oldEntry.LastWriteTime, newEntry.LastWriteTime), OutputMessageKind.Debug);
          else
            outputLineHandler(string.Format("\t{0} has changed since last transfer (was {1} bytes long, now {2}) and will be retransferred", fn, oldEntry.LastKnownSize, newEntry.LastKnownSize), OutputMessageKind.Debug);
        }

        KnownFiles[fn] = newEntry;
        return false;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public void Remove(string fn)
    {
      KnownFiles.Remove(fn);
    }

    public void Reset()
    {
      KnownFiles.Clear();
    }
  }
}
