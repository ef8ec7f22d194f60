/*
 * PathMapper finds the toolchain sysroot once and caches it. It then rewrites paths to
 * sysroot-relative "=/..." or toolchain-relative form, or back to absolute paths, and ResetSysroot
 * forces a fresh lookup. UnsavedFileManager keeps editor objects keyed by file path until SaveAll
 * writes each one as XML and empties the collection.
 */
using System;
using System.Collections.Generic;
using VisualGDB;
using BSPEngine;
using VisualGDB.Common_GUI.WPF;
using System.Windows;
using VisualGDB.Common_DataModel;
using VisualGDB.Common_GUI.Controls;
using System.IO;
using VisualGDB.Backend;
using BSPEngine.Eclipse;
using MeldeTia.Tools;

class PathMapper
{
    readonly string _ToolchainDir;
    bool _Resolved;
    string _SysrootPath;
    bool _EnableArgumentFilePatching;
    IBuildPropertyPageHost _IncludeDirectories;
    /// <summary>
    /// When resolveSysroot is false, GetSysrootPath always returns null, so only toolchain-relative
    /// mapping applies.
    /// </summary>
    public PathMapper(string toolchainDir, bool resolveSysroot, IBuildPropertyPageHost includeDirs)
    {
        _ToolchainDir = toolchainDir;
        _EnableArgumentFilePatching = resolveSysroot;
        _IncludeDirectories = includeDirs;
    }

    public string GetSysrootPath(bool throwOnError)
    {
        if(!_EnableArgumentFilePatching)
            return null;

        // A cached path is reused. A cached null is retried only when the caller asks for errors,
        // so that caller gets a fresh attempt and a real exception.
        if(_Resolved)
        {
            if (_SysrootPath != null || !throwOnError)
                return _SysrootPath;
        }

        // The flag is set before the lookup, so a failed or empty result is cached as well.
        _Resolved = true;
        try
        {
            _SysrootPath = null;
            // The first "--sysroot=" flag that names an existing directory wins: "--sysroot=C:\sr"
            // gives "C:\sr". A bad flag is skipped without stopping the loop.
            foreach (var flag in _IncludeDirectories.AllCompilerAndLinkerFlagsRelatedToSysroot)
            {
                try
                {
                    if (flag != null && flag.StartsWith("--sysroot="))
                    {
                        var val = flag.Substring("--sysroot=".Length);
                        if (Directory.Exists(val))
                        {
                            _SysrootPath = val;
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            var tc = _IncludeDirectories.SelectedToolchain;
            if(_SysrootPath == null && tc != null)
            {
                // Next fallback is the relative sysroot from the BSP toolchain, combined with the
                // toolchain location. If there is none, the toolchain.xml in that location is read
                // instead.
                if(tc.BSPToolchain?.Toolchain?.RelativeSysrootPath != null)
                {
                    string test = Path.Combine(tc.Location, tc.BSPToolchain.Toolchain.RelativeSysrootPath);
                    if (Directory.Exists(test))
                        _SysrootPath = test;
                }
                else if(tc?.Location != null)
                {
                    string t2 = Path.Combine(tc.Location, "toolchain.xml");
                    try
                    {
                        if (File.Exists(t2))
                        {
                            var t = BSPEngine.XmlTools.LoadObject<Toolchain>(t2);
                            var s = t.RelativeSysrootPath;
                            if (!string.IsNullOrEmpty(s) && Directory.Exists(Path.Combine(tc.Location, s)))
                                _SysrootPath = Path.Combine(tc.Location, s);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Last fallback. An exception here, or anywhere in the lookup, reaches the catch below
            // and is rethrown only when throwOnError is true.
            if (_SysrootPath == null)
                _SysrootPath = SysrootSynchronizationWindow.ComputeSysrootPath(tc.ComputedToolchain, false, true);
        }
        catch
        {
            if(throwOnError)
                throw;
        }
        return _SysrootPath;
    }

    public bool TryGetSysrootRelativePath(ref string value, bool isPath)
    {
        var sysroot = GetSysrootPath(false);
        if(sysroot != null)
        {
            try
            {
                if(Path.GetFullPath(value).StartsWith(Path.GetFullPath(sysroot) + "\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    value = "=" + Path.GetFullPath(value).Substring(Path.GetFullPath(sysroot).Length).Replace('\\', '/');
                    return true;
                }
            }
            catch
            {
            }
        }

        if(isPath)
        {
            try
            {
                // If the path is outside the sysroot, it is made relative to the toolchain
                // directory with forward slashes, and an empty result becomes ".". A rooted result
                // means no relative form exists, so the method returns false.
                var relocated = PathUtils.GetRelocatedPath(_ToolchainDir, value, false);
                if(relocated != null && !Path.IsPathRooted(relocated))
                {
                    value = relocated.Replace('\\', '/');
                    if (value == "")
                        value = ".";
                    return true;
                }
            }
            catch
            {
            }
        }
        return false;
    }

    public bool TryResolveSysrootPath(ref string value)
    {
        var sysroot = GetSysrootPath(false);
        if (sysroot != null && value != null && value.StartsWith("=/"))
        {
            try
            {
                value = Path.Combine(sysroot, value.Substring(2));
                return true;
            }
            catch
            {
                return true;
            }
        }

        try
        {
            // Any other relative path is resolved against the toolchain directory. A rooted path,
            // or a failure, returns false and leaves value as it was.
            if(!Path.IsPathRooted(value))
            {
                value = Path.GetFullPath(Path.Combine(_ToolchainDir, value));
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    public void ResetSysroot()
    {
        _SysrootPath = null;
        _Resolved = false;
    }
}
public class UnsavedFileManager
{
    /// <summary>
    /// Each object is saved to its key path. A failure is reported and the loop moves on, and every
    /// entry is cleared afterwards, including ones that failed to save.
    /// </summary>
    public void SaveAll()
    {
        foreach (var obj in mHandlers)
        {
            try
            {
                BSPEngine.XmlTools.SaveObject(obj.Value, obj.Key);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
        mHandlers.Clear();
    }


    public void Set<T>(string argumentFilePath, T editorObject)
    {
        mHandlers[argumentFilePath] = editorObject;
    }

    public void Remove(string argumentFilePath)
    {
        mHandlers.Remove(argumentFilePath);
    }

    public T Get<T>(string arg) where T : class
    {
        // Returns null when the stored object is not a T.
        return mHandlers.GetOrDefault(arg) as T;
    }

    /// <summary>
    /// Keys ignore case, so paths differing only in letter case share one entry.
    /// </summary>
    Dictionary<string, object> mHandlers = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

}
