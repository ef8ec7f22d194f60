/*
 * Two Visual Studio project factories turn a project file path into a ProjectHierarchy and hand it
 * back to the caller as a COM IUnknown. ProjectFactory always loads the file through
 * KernelProjectLoader. AdvancedProjectFactory first reads the project settings, then builds either
 * a code-model project or a CMake-based item tree. Each factory calls EnsureAddInIsInitialized
 * before building anything. Each creates its services on the first CreateProject call that needs
 * them and reuses them afterwards, and it shares one RunningDocumentCache among every hierarchy it
 * creates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ObraVik.VSPackage;
using VisualGDB;
using VisualGDB.VSPackage;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

/// <summary>
/// Creates instances of projects.
/// </summary>
[Guid("A3061986-218F-483F-A495-4FD7C6A4062B")]
public class ProjectFactory : IVsProjectFactory
{
    /// <summary>
    /// Package given at construction; it is used for add-in initialization and passed to each
    /// hierarchy and to the document cache.
    /// </summary>
    private readonly VisualGDBPackageCommon _Package;
    /// <summary>
    /// Created on the first CreateProject call and reused for every later project this factory
    /// opens.
    /// </summary>
    private KernelProjectService _ProjectService;
    /// <summary>
    /// One document cache per factory, shared by all hierarchies this factory creates.
    /// </summary>
    private RunningDocumentCache _EditMgr;

    /// <summary>
    /// Creates an instance of <see cref="ProjectFactory"/>.
    /// </summary>
    /// <param name="package">The package the project is a part of.</param>
    public ProjectFactory(VisualGDBPackageCommon package)
    {
        _Package = package;
    }

    #region IVsProjectFactory Members

    /// <summary>
    /// Accepts every file name and flag combination; the file is not inspected here.
    /// </summary>
    public int CanCreateProject(string pszFilename, uint grfCreateFlags, out int pfCanCreate)
    {
        pfCanCreate = 1;
        return VSConstants.S_OK;
    }

    public int CreateProject(string pszFilename, string pszLocation, string pszName, uint grfCreateFlags,
                             ref Guid iidProject, out IntPtr ppvProject, out int pfCanceled)
    {
        // Creation is never reported as cancelled.
        pfCanceled = 0;

        // Runs before any service is built, so the services and the loader below see an
        // initialized add-in.
        _Package.EnsureAddInIsInitialized(false);

        if (_ProjectService == null)
        {
            _ProjectService = new KernelProjectService(new KernelProjectService.Options
            {
                DesignerFactoryType = typeof(LinuxKernelProjectDesignerFactory)
            });
        }

        if (_EditMgr == null)
        {
            _EditMgr = new RunningDocumentCache(_Package);
        }

        // The loaded project is wrapped together with this factory's own GUID attribute value, the
        // package and the shared document cache.
        var hierarchy = new ProjectHierarchy(KernelProjectLoader.Load(_ProjectService, pszFilename), typeof(ProjectFactory).GUID, _Package,
           _EditMgr);
        // GetIUnknownForObject returns an AddRef'd pointer that the caller takes ownership of.
        // iidProject is not consulted, so the IUnknown is returned whatever interface was
        // requested.
        ppvProject = Marshal.GetIUnknownForObject(hierarchy);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The service provider passed in is not kept.
    /// </summary>
    public int SetSite(IOleServiceProvider psp)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Nothing is released here; the cached services and the document cache stay referenced by the
    /// factory.
    /// </summary>
    public int Close()
    {
        return VSConstants.S_OK;
    }

    #endregion
}

namespace ObraVik.VSPackage
{
    /// <summary>
    /// Creates instances of projects.
    /// </summary>
    [Guid("803FD0C6-D64E-4E16-9DC3-1DAEC859A3D2")]
    internal class AdvancedProjectFactory : IVsProjectFactory
    {
        private readonly VisualGDBPackageCommon _Package;
        /// <summary>
        /// Used for every project outside the code-model case. It is created lazily, so a factory
        /// that only opens code-model projects never builds it.
        /// </summary>
        private CMakeProjectService _CmakeService;
        /// <summary>
        /// Used only for embedded projects whose build is not CMake; created on the first such
        /// project.
        /// </summary>
        private CodeModelProjectService _CodeModelProjectService;
        private RunningDocumentCache _EditMgr;

        /// <summary>
        /// Creates an instance of <see cref="AdvancedProjectFactory"/>.
        /// </summary>
        /// <param name="package">The package the project is a part of.</param>
        public AdvancedProjectFactory(VisualGDBPackageCommon package)
        {
            _Package = package;
        }

        #region IVsProjectFactory Members

        public int CanCreateProject(string pszFilename, uint grfCreateFlags, out int pfCanCreate)
        {
            pfCanCreate = 1;
            return VSConstants.S_OK;
        }

        public int CreateProject(string pszFilename, string pszLocation, string pszName, uint grfCreateFlags,
                                 ref Guid iidProject, out IntPtr ppvProject, out int pfCanceled)
        {
            pfCanceled = 0;
            // Must run before the settings are loaded and any service is constructed.
            _Package.EnsureAddInIsInitialized(false);

            if (_EditMgr == null)
            {
                _EditMgr = new RunningDocumentCache(_Package);
            }

            // The settings are read first because their Project and Build parts decide which
            // service opens the project.
            var emb = ProjectSettingsLoader.LoadSettings(new ProjectSettingsFileInfo(pszFilename));

            // Embedded external projects that do not use a CMake build (Arduino sketches) are
            // opened through the code-model service, which is created once and cached.
            if (emb.Project is VisualGDB.ExternalProjectSubsystems.Embedded.ExternalEmbeddedProjectSubsystemSettings &&
                !(emb.Build is CMakeBuildSubsystemSettings))
            {
                if (_CodeModelProjectService == null)
                {
                    _CodeModelProjectService = new CodeModelProjectService(new CodeModelProjectService.Options
                    {
                        DesignerFactoryType = typeof(KernelProjectDesignerFactory),
                        ExportedSettingsPageType = typeof(ExportedSettingsCategoryPage),
                        DebugPageType = typeof(DebugCategoryPage),
                        PageTypes = ProjectPropertyPages.PageTypesByName
                    });
                }
                // The project model is built directly from the settings and the service's icon
                // set, without going through the CMake info loader.
                var codeModelHierarchy = new ProjectHierarchy(new ArduinoProject2(_CodeModelProjectService.Icons, emb), typeof(AdvancedProjectFactory).GUID, _Package,
                   _EditMgr);
                ppvProject = Marshal.GetIUnknownForObject(codeModelHierarchy);
                // Returns early, so the CMake service below is never created for this case.
                return VSConstants.S_OK;
            }

            if (_CmakeService == null)
            {
                _CmakeService = new CMakeProjectService(new CMakeProjectService.Options
                {
                    ItemsPageType = typeof(ProjectItemsCategoryPage),
                    DebugPageType = typeof(DebugCategoryPage),
                    HeadersPageType = typeof(SolutionHeadersCategoryPage),
                    AdvancedPageType = typeof(AdvancedCategoryPage),
                    DeploymentPageType = typeof(DeploymentCategoryPage),
                    PageTypes = ProjectPropertyPages.PageTypesByName
                });
            }

            // Previously stored project info is tried first; when TryLoad yields null, the tree is
            // built from the settings instead.
            HierarchyItemInfo root = ProjectInfoLoader.TryLoad(_CmakeService, emb) ?? ProjectInfoBuilder.Build(_CmakeService, emb);

            var hierarchy = new ProjectHierarchy(root, typeof(AdvancedProjectFactory).GUID, _Package,
               _EditMgr);
            ppvProject = Marshal.GetIUnknownForObject(hierarchy);
            return VSConstants.S_OK;
        }

        public int SetSite(IOleServiceProvider psp)
        {
            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        #endregion
    }
}
