// Stands for the IDE's solution (SVsSolution) and its list of project types
// (SVsRegisterProjectTypes): packages register their project factories by project type GUID, and
// the solution opens the project files it is given with the factory registered for the file's
// extension, keeps the opened projects and tells its advised event sinks of each one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeHost
{
    public class Solution : IVsSolution, IVsRegisterProjectTypes
    {
        readonly Dictionary<uint, IVsSolutionEvents> _Sinks = new Dictionary<uint, IVsSolutionEvents>();
        readonly Dictionary<uint, KeyValuePair<Guid, IVsProjectFactory>> _Factories = new Dictionary<uint, KeyValuePair<Guid, IVsProjectFactory>>();
        readonly Dictionary<string, Guid> _TypesByExtension = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        readonly List<KeyValuePair<Guid, IVsHierarchy>> _Projects = new List<KeyValuePair<Guid, IVsHierarchy>>();
        uint _NextCookie = 1;

        /// <summary>
        /// Takes the project file extensions of a package's project factories from its
        /// registration attributes, as the IDE reads them from the registry that they fill.
        /// </summary>
        public void AddProjectTypesOf(Type packageType)
        {
            foreach (ProvideProjectFactoryAttribute attribute in packageType.GetCustomAttributes(typeof(ProvideProjectFactoryAttribute), true))
                foreach (var extension in (attribute.PossibleProjectExtensions ?? attribute.DefaultProjectExtension ?? "").Split(';').Where(e => e.Length > 0))
                    _TypesByExtension["." + extension.TrimStart('.')] = attribute.FactoryType.GUID;
        }

        /// <summary>Opens a project file; throws with the factory's error when it cannot be opened.</summary>
        public IVsHierarchy OpenProject(string path)
        {
            Guid type, iid = typeof(IVsHierarchy).GUID;
            IntPtr project;
            if (ErrorHandler.Failed(GetProjectTypeGuid(0, path, out type)))
                throw new Exception("no project type is registered for " + Path.GetExtension(path) + " files");
            ErrorHandler.ThrowOnFailure(CreateProject(ref type, path, Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path), (uint)__VSCREATEPROJFLAGS.CPF_OPENFILE, ref iid, out project));
            try
            {
                return (IVsHierarchy)Marshal.GetObjectForIUnknown(project);
            }
            finally
            {
                Marshal.Release(project);
            }
        }

        public int RegisterProjectType(ref Guid rguidProjType, IVsProjectFactory pVsPF, out uint pdwCookie)
        {
            pdwCookie = _NextCookie++;
            _Factories[pdwCookie] = new KeyValuePair<Guid, IVsProjectFactory>(rguidProjType, pVsPF);
            return VSConstants.S_OK;
        }

        public int UnregisterProjectType(uint dwCookie) => _Factories.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;

        public int GetProjectTypeGuid(uint dwReserved, string pszMkProject, out Guid pguidProjectType)
        {
            return _TypesByExtension.TryGetValue(Path.GetExtension(pszMkProject), out pguidProjectType) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public int CreateProject(ref Guid rguidProjectType, string lpszMoniker, string lpszLocation, string lpszName, uint grfCreateFlags, ref Guid iidProject, out IntPtr ppProject)
        {
            ppProject = IntPtr.Zero;
            var type = rguidProjectType;
            // If more than one factory is registered for the type, the first one found among the
            // registrations is used.
            var factory = _Factories.Values.FirstOrDefault(f => f.Key == type).Value;
            if (factory == null)
                return VSConstants.E_INVALIDARG;
            int canceled;
            int hr = factory.CreateProject(lpszMoniker, lpszLocation, lpszName, grfCreateFlags, ref iidProject, out ppProject, out canceled);
            if (ErrorHandler.Failed(hr) || canceled != 0)
                return ErrorHandler.Failed(hr) ? hr : VSConstants.OLE_E_PROMPTSAVECANCELLED;
            var hierarchy = (IVsHierarchy)Marshal.GetObjectForIUnknown(ppProject);
            _Projects.Add(new KeyValuePair<Guid, IVsHierarchy>(type, hierarchy));
            foreach (var sink in _Sinks.Values.ToArray())
                sink.OnAfterOpenProject(hierarchy, 1);
            return VSConstants.S_OK;
        }

        public int AdviseSolutionEvents(IVsSolutionEvents pSink, out uint pdwCookie)
        {
            pdwCookie = _NextCookie++;
            _Sinks[pdwCookie] = pSink;
            return VSConstants.S_OK;
        }

        public int UnadviseSolutionEvents(uint dwCookie)
        {
            _Sinks.Remove(dwCookie);
            return VSConstants.S_OK;
        }

        public int GetProjectEnum(uint grfEnumFlags, ref Guid rguidEnumOnlyThisType, out IEnumHierarchies ppenum)
        {
            var type = rguidEnumOnlyThisType;
            // Only EPF_MATCHTYPE is looked at, and other flags such as EPF_LOADEDINSOLUTION or
            // EPF_UNLOADEDINSOLUTION are ignored. Every opened project counts as loaded, whereas
            // the IDE keeps loaded and unloaded projects apart.
            bool onlyType = (grfEnumFlags & (uint)__VSENUMPROJFLAGS.EPF_MATCHTYPE) != 0;
            ppenum = new Hierarchies(_Projects.Where(p => !onlyType || p.Key == type).Select(p => p.Value).ToArray());
            return VSConstants.S_OK;
        }

        /// <summary>The opened projects, one after another.</summary>
        class Hierarchies : ArrayEnumerator<IVsHierarchy>, IEnumHierarchies
        {
            public Hierarchies(IVsHierarchy[] items) : base(items) { }

            public int Clone(out IEnumHierarchies ppenum)
            {
                ppenum = new Hierarchies(_Items) { _Next = _Next };
                return VSConstants.S_OK;
            }
        }

        // What the package does not ask of the solution; the host has no solution file.
        public int GenerateUniqueProjectName(string lpszRoot, out string pbstrProjectName) { pbstrProjectName = null; return VSConstants.E_NOTIMPL; }
        /// <summary>
        /// Each of these gives E_NOTIMPL with null, empty or zero outputs; the IDE's solution
        /// answers all of them, so, for example, a project's GUID or unique name can't be read back
        /// here.
        /// </summary>
        public int GetProjectOfGuid(ref Guid rguidProjectID, out IVsHierarchy ppHierarchy) { ppHierarchy = null; return VSConstants.E_NOTIMPL; }
        public int GetGuidOfProject(IVsHierarchy pHierarchy, out Guid pguidProjectID) { pguidProjectID = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int GetSolutionInfo(out string pbstrSolutionDirectory, out string pbstrSolutionFile, out string pbstrUserOptsFile) { pbstrSolutionDirectory = pbstrSolutionFile = pbstrUserOptsFile = null; return VSConstants.E_NOTIMPL; }
        public int SaveSolutionElement(uint grfSaveOpts, IVsHierarchy pHier, uint docCookie) => VSConstants.E_NOTIMPL;
        public int CloseSolutionElement(uint grfCloseOpts, IVsHierarchy pHier, uint docCookie) => VSConstants.E_NOTIMPL;
        public int GetProjectOfProjref(string pszProjref, out IVsHierarchy ppHierarchy, out string pbstrUpdatedProjref, VSUPDATEPROJREFREASON[] puprUpdateReason) { ppHierarchy = null; pbstrUpdatedProjref = null; return VSConstants.E_NOTIMPL; }
        public int GetProjrefOfProject(IVsHierarchy pHierarchy, out string pbstrProjref) { pbstrProjref = null; return VSConstants.E_NOTIMPL; }
        public int GetProjectInfoOfProjref(string pszProjref, int propid, out object pvar) { pvar = null; return VSConstants.E_NOTIMPL; }
        public int AddVirtualProject(IVsHierarchy pHierarchy, uint grfAddVPFlags) => VSConstants.E_NOTIMPL;
        public int GetItemOfProjref(string pszProjref, out IVsHierarchy ppHierarchy, out uint pitemid, out string pbstrUpdatedProjref, VSUPDATEPROJREFREASON[] puprUpdateReason) { ppHierarchy = null; pitemid = 0; pbstrUpdatedProjref = null; return VSConstants.E_NOTIMPL; }
        public int GetProjrefOfItem(IVsHierarchy pHierarchy, uint itemid, out string pbstrProjref) { pbstrProjref = null; return VSConstants.E_NOTIMPL; }
        public int GetItemInfoOfProjref(string pszProjref, int propid, out object pvar) { pvar = null; return VSConstants.E_NOTIMPL; }
        public int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy) { ppHierarchy = null; return VSConstants.E_NOTIMPL; }
        public int GetUniqueNameOfProject(IVsHierarchy pHierarchy, out string pbstrUniqueName) { pbstrUniqueName = null; return VSConstants.E_NOTIMPL; }
        public int GetProperty(int propid, out object pvar) { pvar = null; return VSConstants.E_NOTIMPL; }
        public int SetProperty(int propid, object var) => VSConstants.E_NOTIMPL;
        public int OpenSolutionFile(uint grfOpenOpts, string pszFilename) => VSConstants.E_NOTIMPL;
        public int QueryEditSolutionFile(out uint pdwEditResult) { pdwEditResult = 0; return VSConstants.E_NOTIMPL; }
        public int CreateSolution(string lpszLocation, string lpszName, uint grfCreateFlags) => VSConstants.E_NOTIMPL;
        public int GetProjectFactory(uint dwReserved, Guid[] pguidProjectType, string pszMkProject, out IVsProjectFactory ppProjectFactory) { ppProjectFactory = null; return VSConstants.E_NOTIMPL; }
        public int OpenSolutionViaDlg(string pszStartDirectory, int fDefaultToAllProjectsFilter) => VSConstants.E_NOTIMPL;
        public int AddVirtualProjectEx(IVsHierarchy pHierarchy, uint grfAddVPFlags, ref Guid rguidProjectID) => VSConstants.E_NOTIMPL;
        public int QueryRenameProject(IVsProject pProject, string pszMkOldName, string pszMkNewName, uint dwReserved, out int pfRenameCanContinue) { pfRenameCanContinue = 0; return VSConstants.E_NOTIMPL; }
        public int OnAfterRenameProject(IVsProject pProject, string pszMkOldName, string pszMkNewName, uint dwReserved) => VSConstants.E_NOTIMPL;
        public int RemoveVirtualProject(IVsHierarchy pHierarchy, uint grfRemoveVPFlags) => VSConstants.E_NOTIMPL;
        public int CreateNewProjectViaDlg(string pszExpand, string pszSelect, uint dwReserved) => VSConstants.E_NOTIMPL;
        public int GetVirtualProjectFlags(IVsHierarchy pHierarchy, out uint pgrfAddVPFlags) { pgrfAddVPFlags = 0; return VSConstants.E_NOTIMPL; }
        public int GenerateNextDefaultProjectName(string pszBaseName, string pszLocation, out string pbstrProjectName) { pbstrProjectName = null; return VSConstants.E_NOTIMPL; }
        public int GetProjectFilesInSolution(uint grfGetOpts, uint cProjects, string[] rgbstrProjectNames, out uint pcProjectsFetched) { pcProjectsFetched = 0; return VSConstants.E_NOTIMPL; }
        public int CanCreateNewProjectAtLocation(int fCreateNewSolution, string pszFullProjectFilePath, out int pfCanCreate) { pfCanCreate = 0; return VSConstants.E_NOTIMPL; }
    }
}
