/*
 * Loads a collection of serializable objects from a subdirectory of the data directory, using one
 * shared handler that logs any file that fails to process.
 */
using System;
using System.IO;
using BSPEngine;
using static BSPEngine.XmlTools;

public class TrackedObjectCollection<Ty> : SerializableObjectCollection<Ty> where Ty : SerializableObjectWithFileNameTracking
{
    public TrackedObjectCollection(string subdirectory, string searchPattern, Func<Ty, string> comparer) : base(Path.Combine(HostHelpers.UnnormalizedDataDirectory, subdirectory), searchPattern, comparer, exceptionHandler)
    {
    }

    /// <summary>
    /// Static, so it is initialized before any constructor passes it to the base class.
    /// </summary>
    static FileExceptionHandler exceptionHandler = (fileName, ex) =>
        {
            Logger.BuildMessageLog.LogException(ex, "failed to process" + fileName);
        };

}
