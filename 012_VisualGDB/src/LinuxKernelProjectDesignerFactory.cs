/*
 * Opens a project-properties designer for the root item of a hierarchy that is backed by a
 * ProjectDocumentHost. CreateEditorInstance resolves the hierarchy, going into a nested one when
 * needed, and checks that the item is the project root. It then returns a
 * ProjectPropertiesDesigner as the document view. Two factory types share this behavior and differ
 * only in the COM GUID on their class.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;

internal class ProjectDesignerFactoryBase : EditorFactoryBase
{
    public ProjectDesignerFactoryBase(VisualGDBPackageCommon package) : base(package)
    {
    }

    /// <summary>
    /// Panes are built directly in CreateEditorInstance, so this path is not used.
    /// </summary>
    protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider sp)
    {
        throw new NotSupportedException("ProjectDesignerFactoryBase's CreateWindowPane() should never get called");
    }

    public override int CreateEditorInstance(uint grfEditorFlags, string pszMkDocument, string pszPhysicalView, IVsHierarchy pHier, uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out System.Guid pguidCmdUI, out int pgrfCDW)
    {
        ppunkDocView = IntPtr.Zero;
        ppunkDocData = IntPtr.Zero;
        pguidCmdUI = GetType().GUID;
        pgrfCDW = 0;
        pbstrEditorCaption = null;

        ProjectHierarchy editor = pHier as ProjectHierarchy;
        if (editor == null)
        {
            Guid g = typeof(IVsHierarchy).GUID;
            IntPtr unk;
            uint actualId;

            // When the given hierarchy is not the project itself, the item may hold a nested
            // project; that hierarchy and the item id inside it are used instead.
            if (ErrorHandler.Succeeded(pHier.GetNestedHierarchy(itemid, ref g, out unk, out actualId)) && unk != IntPtr.Zero)
            {
                itemid = actualId;
                try
                {
                    object o = Marshal.GetObjectForIUnknown(unk);
                    editor = o as ProjectHierarchy;
                }
                finally
                {
                    // The runtime wrapper keeps its own reference, so the reference returned by
                    // GetNestedHierarchy is released here.
                    Marshal.Release(unk);
                }
            }
        }

        if (editor == null || !(editor.ItemInfo is ProjectDocumentHost) || itemid != VSConstants.VSITEMID_ROOT)
            throw new Exception("LinuxKernelProjectDesignerFactory can only edit settings for Linux Kernel projects");

        ProjectPropertiesDesigner w = new ProjectPropertiesDesigner(this.ServiceProvider, (ProjectDocumentHost)editor.ItemInfo, this.GetType(), ".vkrnlproj");
        ppunkDocView = Marshal.GetIUnknownForObject(w);
        if (punkDocDataExisting != System.IntPtr.Zero)
        {
            // The returned pointer counts as a new reference that the caller will release, so the
            // existing document data is AddRef'd before being handed back; without existing data,
            // the designer pane itself also serves as the document data.
            ppunkDocData = punkDocDataExisting;
            Marshal.AddRef(ppunkDocData);
        }
        else
            ppunkDocData = Marshal.GetIUnknownForObject(w);
        pgrfCDW = 0;

        pbstrEditorCaption = "";
        return VSConstants.S_OK;
    }
}

[Guid("A0EDF68F-7517-47C5-941B-79470841D398")]
internal class LinuxKernelProjectDesignerFactory : ProjectDesignerFactoryBase
{
    public LinuxKernelProjectDesignerFactory(VisualGDBPackageCommon package) : base(package)
    {
    }
}

[Guid("7669B2C6-AC98-41CC-AC34-A7632BE5C220")]
internal class KernelProjectDesignerFactory : ProjectDesignerFactoryBase
{
    public KernelProjectDesignerFactory(VisualGDBPackageCommon package) : base(package)
    {
    }
}
