/*
 * Detects and repairs a stale Visual Studio fonts-and-colors cache for the text editor category.
 * ResetCacheIfKeywordColorChanged collects colorable items from the given providers. It clears the
 * cache when the themed keyword color differs from the value stored in the registry. It then
 * checks through HasMissingItems that each item can be read from IVsFontAndColorStorage, and
 * clears the cache through ClearCache when one cannot. GetTextEditorCategory picks the category
 * from the host's major version, so every method opens the same category. One log list is passed
 * through all steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using MeldeTia.Tools;
using VisualGDB.VSPackage;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

internal class FontColorCacheResetter
{
    /// <summary>
    /// Shared by every OpenCategory call here, so all lookups load defaults and propagate changes
    /// the same way.
    /// </summary>
    const uint OpenCategoryFlags = (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_PROPAGATECHANGES);

    /// <summary>
    /// Returns the integer before the first dot, or 0 for null, empty or non-numeric input:
    /// "17.4.1" gives 17, and "abc" gives 0 because TryParse sets major to 0 on failure.
    /// </summary>
    static int ParseMajorVersion(string version)
    {
        int major = 0;
        if (string.IsNullOrEmpty(version))
            return major;

        int dot = version.IndexOf('.');
        if (dot >= 0)
            version = version.Substring(0, dot);

        int.TryParse(version, out major);
        return major;
    }

    static Guid GetTextEditorCategory(DTE dte)
    {
        // Major version 11 or higher selects the first GUID; anything lower, including an
        // unparseable version (0), selects the second.
        if (ParseMajorVersion(dte.Version) >= 11)
            return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");
        return new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");
    }

    /// <summary>
    /// Any failure, whether an exception, a missing service, an unopened category or a failed
    /// GetItem, yields a default ColorableItemInfo instead of throwing.
    /// </summary>
    public static ColorableItemInfo GetColorableItemInfo(DTE dte, VisualGDBPackageCommon package, string itemName)
    {
        try
        {
            Guid category = GetTextEditorCategory(dte);
            IVsFontAndColorStorage storage = package.GetService<IVsFontAndColorStorage, IVsFontAndColorStorage>();
            if (storage != null && storage.OpenCategory(ref category, OpenCategoryFlags) == 0)
            {
                try
                {
                    ColorableItemInfo[] info = new ColorableItemInfo[1];
                    int hr = storage.GetItem(itemName, info);
                    if (ErrorHandler.Succeeded(hr))
                        return info[0];
                }
                finally
                {
                    // Runs in finally so an opened category is closed even if GetItem throws.
                    storage.CloseCategory();
                }
            }
        }
        catch
        {
        }
        return default(ColorableItemInfo);
    }

    /// <summary>
    /// Null items, a missing storage service or a category that fails to open all return false, so
    /// those cases count as nothing missing. missingItems must be non-null whenever an item fails.
    /// </summary>
    static bool HasMissingItems(DTE dte, VisualGDBPackageCommon package, IEnumerable<ClassificationStyle> items, List<string> log, List<string> missingItems)
    {
        int missingCount = 0;
        if (items != null)
        {
            Guid category = GetTextEditorCategory(dte);
            log?.Add("Opening cache category: " + category.ToString() + ", vsver=" + dte.Version);

            IVsFontAndColorStorage storage = package.GetService<IVsFontAndColorStorage, IVsFontAndColorStorage>();
            if (storage != null && storage.OpenCategory(ref category, OpenCategoryFlags) == 0)
            {
                log?.Add("Category opened");
                try
                {
                    ColorableItemInfo[] info = new ColorableItemInfo[1];
                    foreach (ClassificationStyle item in items)
                    {
                        int hr = storage.GetItem(item.Key, info);
                        log?.Add(string.Format("Checking {0}: code 0x{1:x}", item.Key, hr));
                        if (ErrorHandler.Failed(hr))
                        {
                            missingCount++;
                            missingItems.Add(item.Key);
                        }
                    }
                }
                finally
                {
                    storage.CloseCategory();
                }
            }
        }
        return missingCount > 0;
    }

    /// <summary>
    /// Uses raw QueryService so the returned interface pointer can be released explicitly. Throws
    /// when the manager is unavailable or ClearCache fails; the log line is added before the throw,
    /// so the failing code is still recorded.
    /// </summary>
    static void ClearCache(DTE dte, VisualGDBPackageCommon package, List<string> log)
    {
        Guid category = GetTextEditorCategory(dte);
        Guid interfaceGuid = typeof(IVsFontAndColorCacheManager).GUID;
        Guid serviceGuid = typeof(SVsFontAndColorCacheManager).GUID;
        IOleServiceProvider serviceProvider = package.GetService<IOleServiceProvider, IOleServiceProvider>();
        IntPtr pUnknown;
        if (serviceProvider != null && serviceProvider.QueryService(ref serviceGuid, ref interfaceGuid, out pUnknown) == 0 && pUnknown != IntPtr.Zero)
        {
            try
            {
                IVsFontAndColorCacheManager cacheManager = (IVsFontAndColorCacheManager)Marshal.GetObjectForIUnknown(pUnknown);
                int hr = cacheManager.ClearCache(ref category);
                log?.Add(string.Format("Cleared {0} category: code 0x{1:x}, VS version = {2}", category, hr, dte.Version));
                ErrorHandler.ThrowOnFailure(hr);
            }
            finally
            {
                // Balances the reference QueryService handed out, even when the cast or ClearCache
                // throws.
                Marshal.Release(pUnknown);
            }
        }
        else
            throw new Exception("Cannot retrieve fonts and colors cache manager");
    }

    public static void ResetCacheIfKeywordColorChanged(DTE dte, VisualGDBPackageCommon package, params LanguageServiceProvider[] providers)
    {
        List<string> log = new List<string>();
        try
        {
            List<ClassificationStyle> colorableItems = new List<ClassificationStyle>();
            LanguageServiceProvider lastProvider = null;
            log.Add("Building a list of language services...");

            foreach (LanguageServiceProvider provider in providers)
            {
                // lastProvider ends as the last qualifying provider in array order, and only it is
                // used for the keyword color lookup.
                if (provider != null && provider.g1() != null && provider.g1().ColorableItems != null)
                {
                    log.Add("    Found language service: " + provider.g1().Name);
                    colorableItems.AddRange(provider.g1().ColorableItems);
                    lastProvider = provider;
                }
            }

            RegistryKey key = ServiceLocator.b1(true);
            if (lastProvider != null && key != null)
            {
                try
                {
                    object lastKnownColor = key.GetValue("LastKnownThemedKeywordColor");
                    Color keywordColor = lastProvider.a().GetThemedColor(new Guid("{e0187991-b458-4f7e-8ca9-42c9a573b56c}"), "Keyword", false);
                    // A missing value (not an int) counts as a change, so the first run always
                    // clears the cache and then stores the current ARGB value.
                    if (!(lastKnownColor is int) || (int)lastKnownColor != keywordColor.ToArgb())
                    {
                        log.Add("Keyword color changed since last start. Resetting fonts/colors cache...");
                        ClearCache(dte, package, log);
                        key.SetValue("LastKnownThemedKeywordColor", keywordColor.ToArgb());
                    }
                    else
                        log.Add("Keyword color matches the records. No cache reset required.");
                }
                catch (Exception ex)
                {
                    log.Add("Exception wil trying to check last known keyword color:" + ex.Message);
                }
            }

            // Each of the three rounds returns at once if nothing is missing, otherwise clears the
            // cache; after three failed checks and three clears the full log is reported. An empty
            // item list returns on the first check.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                log.Add("Checking availability of cache items for known colors...");
                List<string> missingItems = new List<string>();
                if (!HasMissingItems(dte, package, colorableItems, log, missingItems))
                {
                    // On success the finally block then receives null instead of the collected
                    // lines.
                    log = null;
                    return;
                }

                ClearCache(dte, package, log);
            }

            ErrorReporter2.e(new Exception("Fonts/colors cache inconsistency detected. Full Log:\r\n" + string.Join("\r\n", log)));
        }
        catch (Exception ex)
        {
            Diagnostics2.VsLog.h(ex, "failed to reset fonts and colors cache");
        }
        finally
        {
            foreach (string line in DataExtensions.EnsureNotNull(log))
                Diagnostics2.VsLog.e(line);
        }
    }
}
