/*
 * Builds the ccache environment variables for a build from the global ccache settings and the
 * caller's options, appending them to a caller-owned list, and then returns the path of
 * ccache.exe. PrintCacheStatistics is a separate, debug-only report: it scans the cache folder for
 * per-file ccache logs written since a given time and counts them by result. The two methods share
 * no state other than the global settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Permissions;
using VisualGDB.Backend;
using System.Security.AccessControl;
using Microsoft.Win32;
using BSPEngine;
using MeldeTia.Tools;

class CCacheHelper
{
    [Flags]
    public enum CCacheOptions
    {
        None = 0,
        Debug = 1,
        TimeMacros = 2,
        MbedCache = 4,
    }

    public static string BuildCCacheEnvironment(List<ZalmeZa.Commands.ModifiedEnvirionment.Record> outputModifiedEnvironment, string baseFolder, CCacheOptions options = CCacheOptions.None, AppDirectories.ArduinoToolIds scope = AppDirectories.ArduinoToolIds.InstallIfMissing)
    {
        // Debug output is turned on by either the per-call option or the global setting.
        if ((options & CCacheOptions.Debug) != 0 || HostHelpers.AppServices.AppSettings.CCache.EnableDebugMode)
            outputModifiedEnvironment.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("CCACHE_DEBUG", "1"));

        if ((options & CCacheOptions.TimeMacros) != 0)
            outputModifiedEnvironment.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("CCACHE_SLOPPINESS", "time_macros"));

        if (!String.IsNullOrEmpty(baseFolder))
            outputModifiedEnvironment.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("CCACHE_BASEDIR", baseFolder));

        var cacheFolder = HostHelpers.AppServices.AppSettings.CCache.CacheLocation;
        // The MbedCache option switches folders only when an mbed location is configured;
        // otherwise the general CacheLocation is used, and if that is also empty, no CCACHE_DIR
        // record is added.
        if((options & CCacheOptions.MbedCache) != 0 && !String.IsNullOrEmpty(HostHelpers.AppServices.AppSettings.CCache.MbedCacheLocation))
            cacheFolder = HostHelpers.AppServices.AppSettings.CCache.MbedCacheLocation;
        
        if(!String.IsNullOrEmpty(cacheFolder))
            outputModifiedEnvironment.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("CCACHE_DIR", cacheFolder));

        // CacheSize is taken as megabytes, so 500 becomes "500M". A negative value adds no record,
        // while 0 still adds "0M".
        if (HostHelpers.AppServices.AppSettings.CCache.CacheSize >= 0)
            outputModifiedEnvironment.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("CCACHE_MAXSIZE", HostHelpers.AppServices.AppSettings.CCache.CacheSize.ToString() + "M"));

        if (HostHelpers.AppServices.AppSettings.CCache.EnableHardlinking)
            outputModifiedEnvironment.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("CCACHE_HARDLINK", "1"));

        if (!String.IsNullOrEmpty(HostHelpers.AppServices.AppSettings.CCache.ExtraCCacheEnvironment))
        {
            // Each semicolon-separated entry is parsed as its own record and added after the
            // built-in ones.
            foreach (string record in HostHelpers.AppServices.AppSettings.CCache.ExtraCCacheEnvironment.Split(';'))
                outputModifiedEnvironment.Add(ZalmeZa.Commands.ModifiedEnvirionment.Record.FromString(record));
        }

        // The records are appended before ccache is located, so the caller's list is already
        // modified if LocateCCache throws.
        return LocateCCache(scope);
    }

    /// <summary>
    /// The full path of ccache.exe: the one set in the tool settings, else one on PATH. No ccache
    /// package is bundled, so when none is found LocateOnly gives null and the other modes stop
    /// with an error that says where to set it.
    /// </summary>
    public static string LocateCCache(AppDirectories.ArduinoToolIds scope)
    {
        string configured = HostHelpers.AppServices.AppSettings.Common.Tools.CCacheLocation;
        if (!String.IsNullOrEmpty(configured) && File.Exists(configured))
            return configured;

        // A missing PATH is treated as empty. Entries are checked in order and the first match
        // wins, with surrounding quotes stripped from each entry.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try
            {
                string candidate = Path.Combine(dir.Trim('"'), "ccache.exe");
                // An empty entry is skipped; otherwise combining it would test for ccache.exe in
                // the current directory.
                if (dir != "" && File.Exists(candidate))
                    return candidate;
            }
            catch (ArgumentException)
            {
                // A PATH entry with characters that a path can't hold is skipped.
            }
        }

        if (scope == AppDirectories.ArduinoToolIds.LocateOnly)
            return null;
        throw new Exception("ccache.exe was not found. Please specify its location in the global settings (Full path to ccache.exe).");
    }

    public static void PrintCacheStatistics(ProjectContext4 output, DateTime timestamp, string cacheFolder)
    {
        // Only the global setting enables this report; passing the Debug option to
        // BuildCCacheEnvironment is not enough.
        if (!HostHelpers.AppServices.AppSettings.CCache.EnableDebugMode)
            return;

        const string ResultDescription = "] Result: ";

        Dictionary<string, int> records = new Dictionary<string, int>();
        foreach (string log in Directory.GetFiles(cacheFolder, "*.ccache-log", SearchOption.AllDirectories))
        {
            // Logs older than the timestamp are skipped, so results from earlier builds are not
            // counted.
            if (File.GetLastWriteTime(log) < timestamp)
                continue;

            // The key is the text after the first "] Result: " marker, so a line "... ] Result:
            // cache hit" counts under "cache hit"; a log with no such line counts as "unknown".
            var result = File.ReadAllLines(log).FirstOrDefault(l => l.Contains(ResultDescription));
            string key = "unknown";
            if (result != null)
                key = result.Substring(result.IndexOf(ResultDescription) + ResultDescription.Length);

            records[key] = records.GetOrDefault(key) + 1;
        }

        ((ProjectInfo2)output).WriteOutput("------------------- CCache Statistics -------------------", OutputLineType.Raw);
        foreach (var pair in records)
            ((ProjectInfo2)output).WriteOutput(String.Format("{0,-10}: {1} file(s)", pair.Key, pair.Value), OutputLineType.Raw);
    }
}
