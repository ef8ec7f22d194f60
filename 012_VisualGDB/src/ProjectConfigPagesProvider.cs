/*
 * A browse object for a hierarchy item reports project-level property pages taken from a
 * ProjectPageSource and supplies a configuration provider. For the project node, it hands out the
 * hierarchy's own provider. For any other node, it wraps the hierarchy's ConfigProvider in
 * ConfigProviderWrapper. That wrapper replaces each returned configuration with a
 * ConfigurationItem, which reports per-configuration pages from the same page source. Wrappers are
 * cached per configuration, so repeated lookups return the same object. Requests to add, rename or
 * delete configurations or platforms throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using ObraVik.VSPackage;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;



[ComVisible(true)]
public class ProjectConfigPagesProvider : PropertyDescriptorProvider, ISpecifyPropertyPages,
                                            IVsGetCfgProvider, IVsSpecifyProjectDesignerPages,
                                            IInternalExtenderProvider, IVsBrowseObject, IPropertyPagesProvider
{
    /// <summary>
    /// Hierarchy item this browse object describes; its Host supplies both the site and the item
    /// factory key.
    /// </summary>
    private ItemKey _Item;
    /// <summary>
    /// Page source shared with every ConfigurationItem the wrapper creates, so project and
    /// configuration pages come from one place.
    /// </summary>
    internal readonly ProjectPageSource pageProvider;

    /// <summary>
    /// Built on the first non-root GetCfgProvider call and returned again on later calls.
    /// </summary>
    private ConfigProviderWrapper _CachedConfigProvider;
    public IOleServiceProvider ServiceProvider
    {
        // Asks the owning hierarchy for its site on every read; nothing is cached.
        get
        {
            IOleServiceProvider rv;
            _Item.Host.GetSite(out rv);
            return rv;
        }
    }

    public string Name { get { return DisplayNames.Project; } }



    /// <summary>
    /// The base class receives the extras node produced by the same page source.
    /// </summary>
    internal ProjectConfigPagesProvider(ItemKey item, ProjectPageSource pages)
       : base(pages.CreateExtrasNode())
    {
        _Item = item;
        pageProvider = pages;
    }

    /// <summary>
    /// pages[0] is written only when at least one page exists; with a null source or an empty list,
    /// the caller's array is left unchanged. For example, two entries yield a CAUUID holding their
    /// two GUIDs in entry order.
    /// </summary>
    public void GetPages(CAUUID[] pages)
    {
        PageEntry[] entries = pageProvider?.GetProjectPages();
        if ((entries != null ? entries.Length : 0) > 0)
            pages[0] = PackageUtilities.CreateCAUUIDFromGuidArray(entries.Select(a => a.PageType.GUID).ToArray());
    }

    public int GetCfgProvider(out IVsCfgProvider p)
    {
        // The key returned by the host's ItemFactory is compared with this item to tell the
        // project node apart from other nodes.
        ItemKey root = _Item.Host.ItemFactory;

        ProjectHierarchy site = root.Host as ProjectHierarchy;
        if (site == null)
            throw new Exception("Cannot get configuration provider for a hierarchy node that does not have a valid associated ProjectNode");

        // For the project node itself, the hierarchy's own provider is returned unwrapped.
        if (_Item.Equals(root))
        {
            // they asked for us, return our own cfg provider
            return site.GetCfgProvider(out p);
        }
        else
        {
            // Other nodes get the wrapper, which substitutes ConfigurationItem objects carrying
            // this provider's page source.
            if (_CachedConfigProvider == null)
                _CachedConfigProvider = new ConfigProviderWrapper(site.ConfigProvider, this);
            p = _CachedConfigProvider;
            return VSConstants.S_OK;
        }
    }

    public int GetProjectDesignerPages(CAUUID[] pages)
    {
        throw new NotImplementedException();
    }

    public object GetExtenderNames(string bstrCATID, object obj)
    {
        throw new NotImplementedException();
    }

    public object GetExtender(string bstrCATID, string bstrName, object obj, IExtenderSite extenderSite, int cookie)
    {
        throw new NotImplementedException();
    }

    public bool CanExtend(string bstrCATID, string bstrName, object obj)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Reports the host hierarchy and item id this object was created for.
    /// </summary>
    public int GetProjectItem(out IVsHierarchy hier, out uint itemid)
    {
        hier = _Item.Host;
        itemid = _Item.Id;
        return VSConstants.S_OK;
    }

    public object GetPageByType(Type serviceType)
    {
        var provider = pageProvider;
        if (provider == null)
            return null;
        var pages = provider.GetProjectPages();
        if (pages == null)
            return null;

        // Matching uses Type equality on PageType, so a derived or base type does not match.
        return pages.FirstOrDefault(a => a.PageType == serviceType).Page;
    }

    /// <summary>
    /// Forwards configuration queries to the hierarchy's ConfigProvider and replaces each IVsCfg it
    /// returns with a cached ConfigurationItem; add, rename and delete requests throw.
    /// </summary>
    private class ConfigProviderWrapper : IVsCfgProvider2, IVsCfgProvider
    {
        private readonly ConfigProvider m_cfgProvider;
        /// <summary>
        /// Maps each underlying configuration to its wrapper, so the same IVsCfg always comes back
        /// as the same ConfigurationItem.
        /// </summary>
        private Dictionary<IVsCfg, ConfigurationItem> m_cfgBase = new Dictionary<IVsCfg, ConfigurationItem>();

        private readonly ProjectConfigPagesProvider _Container;

        public ConfigProviderWrapper(ConfigProvider cfgMgr, ProjectConfigPagesProvider n)
        {
            m_cfgProvider = cfgMgr;
            _Container = n;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Just return it.")]
        private ConfigurationItem GetAddOleConfiguration(IVsCfg cfg)
        {
            // Null slots, such as unfilled array entries, pass through as null.
            if (cfg == null)
                return null;

            // Only a ConfigProvider.ProjectConfig can be wrapped; any other IVsCfg implementation
            // throws.
            var ormw = cfg as ConfigProvider.ProjectConfig;
            if (ormw == null)
            {
                throw new Exception("Configuration object returned by ProjectConfigurationManager is not " +
                                    "an instance of ConfigurationWrapper");
            }

            ConfigurationItem bwrapper;
            if (!m_cfgBase.TryGetValue(cfg, out bwrapper))
                bwrapper = m_cfgBase[cfg] = new ConfigurationItem(ormw, _Container.pageProvider);
            return bwrapper;
        }

        public int GetCfgs(uint celt, IVsCfg[] a, uint[] actual, uint[] flags)
        {
            // The flags slot is cleared before the inner call, which may overwrite it.
            if (flags != null)
                flags[0] = 0;
            int hr = m_cfgProvider.GetCfgs(celt, a, actual, flags);
            // Any success code, including S_FALSE, triggers wrapping; on failure the array is
            // returned as the inner provider left it.
            if (hr >= 0)
            {
                // Every slot of the array is visited, not just the count reported in actual;
                // unfilled null slots stay null.
                for (int n = 0; a != null && n < a.Length; n++)
                    a[n] = GetAddOleConfiguration(a[n]);
            }
            return hr;
        }

        public int GetCfgNames(uint celt, string[] a, uint[] actual)
        {
            return m_cfgProvider.GetCfgNames(celt, a, actual);
        }

        public int GetPlatformNames(uint celt, string[] a, uint[] actual)
        {
            return m_cfgProvider.GetPlatformNames(celt, a, actual);
        }

        public int GetCfgOfName(string name, string platName, out IVsCfg cfg)
        {
            int hr = m_cfgProvider.GetCfgOfName(name, platName, out cfg);
            // On failure the out value is forced to null, so no unwrapped configuration is handed
            // out.
            if (hr < 0)
            {
                cfg = null;
                return hr;
            }
            cfg = GetAddOleConfiguration(cfg);
            // A successful lookup always reports S_OK, whatever success code the inner provider
            // returned.
            return VSConstants.S_OK;
        }

        public int AddCfgsOfCfgName(string name, string clone, int fPrivate)
        {
            throw new System.NotSupportedException();
        }

        public int RenameCfgsOfCfgName(string oldName, string newName)
        {
            throw new System.NotSupportedException();
        }

        public int AddCfgsOfPlatformName(string name, string clone)
        {
            throw new System.NotSupportedException();
        }

        public int DeleteCfgsOfPlatformName(string name)
        {
            throw new System.NotSupportedException();
        }

        public int GetSupportedPlatformNames(uint celt, string[] a, uint[] actual)
        {
            // The supported platforms are the same list as the configured ones.
            return GetPlatformNames(celt, a, actual);
        }

        public int GetCfgProviderProperty(int propid, out object var)
        {
            // The default is false, so unknown property ids also get false together with S_OK.
            var = false;
            // Each add, delete and rename capability is reported as unavailable, matching the
            // methods above that throw.
            switch ((__VSCFGPROPID)propid)
            {
                case __VSCFGPROPID.VSCFGPROPID_SupportsCfgAdd:
                    var = false;
                    break;

                case __VSCFGPROPID.VSCFGPROPID_SupportsCfgDelete:
                    var = false;
                    break;

                case __VSCFGPROPID.VSCFGPROPID_SupportsCfgRename:
                    var = false;
                    break;

                case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformAdd:
                    var = false;
                    break;

                case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformDelete:
                    var = false;
                    break;
            }
            return VSConstants.S_OK;
        }

        public int AdviseCfgProviderEvents(IVsCfgProviderEvents sink, out uint cookie)
        {
            // The sink is not kept; the fixed cookie 1 is returned, and UnadviseCfgProviderEvents
            // accepts any cookie.
            cookie = 1;
            return VSConstants.S_OK;
        }

        public int UnadviseCfgProviderEvents(uint cookie)
        {
            return VSConstants.S_OK;
        }

        public int OpenCfg(string configCanonicalName, out IVsProjectCfg ppCfgProject)
        {
            throw new UnsupportedOperationException();
        }

        public int GetCfgCount(out int pcProviderCount)
        {
            throw new UnsupportedOperationException();
        }

        public int GetCfgProperty(string configCanonicalName, out object var)
        {
            throw new UnsupportedOperationException();
        }

        public int DeleteCfgsOfCfgName(string name)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Forwards name and debug/release queries to the wrapped ProjectConfig and reports the
        /// property pages for that configuration's name.
        /// </summary>
        private class ConfigurationItem : IVsCfg, ISpecifyPropertyPages, IPropertyPagesProvider
        {
            private readonly ConfigProvider.ProjectConfig m_cfgBase;
            private readonly ProjectPageSource _Pages;
            /// <summary>
            /// Filled on first use from the page source, keyed by this configuration's name.
            /// </summary>
            private PageEntry[] _Children;

            public ConfigurationItem(ConfigProvider.ProjectConfig cfgCByIndex, ProjectPageSource pages)
            {
                m_cfgBase = cfgCByIndex;
                _Pages = pages;
            }

            public int get_DisplayName(out string name)
            {
                return m_cfgBase.get_DisplayName(out name);
            }

            public int get_IsDebugOnly(out int res)
            {
                return m_cfgBase.get_IsDebugOnly(out res);
            }

            public int get_IsReleaseOnly(out int res)
            {
                return m_cfgBase.get_IsReleaseOnly(out res);
            }

            public IOleServiceProvider ServiceProvider
            {
                get { return m_cfgBase.SiteProvider; }
            }

            private void ConstructChildren()
            {
                // If the page source returns null, _Children stays null and the lookup is repeated
                // on the next call.
                if (_Children == null)
                    _Children = _Pages.GetConfigurationPages(m_cfgBase.ConfigName);
            }

            public void GetPages(CAUUID[] pages)
            {
                ConstructChildren();
                // As in the project-level GetPages, pages[0] is set only for a non-empty list.
                if ((_Children?.Length ?? 0) > 0)
                    pages[0] = PackageUtilities.CreateCAUUIDFromGuidArray(_Children.Select(a => a.PageType.GUID)
                                                                                  .ToArray());
            }

            public object GetPageByType(Type serviceType)
            {
                ConstructChildren();

                // Null when the page source has no pages for this configuration.
                if (_Children == null)
                    return null;

                return _Children.FirstOrDefault(a => a.PageType == serviceType).Page;
            }
        }
    }
}
