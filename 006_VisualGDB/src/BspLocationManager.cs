/*
 * Moves an installed BSP to another folder on disk and switches it between a single-version layout
 * and a multi-version layout, updating the in-memory LoadedBSP to match. In the multi-version
 * layout, MultiVersionContext.Directory is the shared root and bsp.Directory is one per-version
 * subfolder beneath it. ChangeLocation moves whichever of the two is the outermost folder, asks
 * the user how to treat a non-empty target, and then rewrites the paths the BSP object holds.
 * EnableMultiVersion pushes the current contents down into a version-named subfolder and writes a
 * marker file into the root. DisableMultiVersion deletes the other versions, moves the current one
 * back up into the root and removes the marker.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows;

using System.Timers;
using VisualGDBProjectHelpers;
using Timer = System.Timers.Timer;
using System.Threading;
using VisualGDB.Wizard.Toolchains;
using MeldeTia.Tools;
using System.Web;
using BSPEngine;

public static class BspLocationManager
{
    /// <summary>
    /// Written as MultipleBSPVersions.txt into a multi-version root by EnableMultiVersion and
    /// MarkVersionDirectory, and deleted again by DisableMultiVersion.
    /// </summary>
    const string MultiVersionMarkerText = "This directory contains multiple BSP versions, each one under a separate directory.\r\nThis file tells VisualGDB to load BSPs from those subdirectories. Do not remove it.";

    /// <summary>
    /// A null newDirectory means the default install path from BspManager. When the target equals
    /// the source (ignoring case), no files move, but the path rewriting at the end still runs.
    /// Cancelling any dialog throws OperationCanceledException.
    /// </summary>
    public static void ChangeLocation(LoadedBSP bsp, string newDirectory)
    {
        string targetDirectory = newDirectory ?? HostHelpers.BspManager.GetBspInstallPath(bsp, true);
        // For a multi-version BSP the whole root moves, so every version travels with it.
        string sourceDirectory = bsp.MultiVersionContext?.Directory ?? bsp.Directory;
        if (StringComparer.InvariantCultureIgnoreCase.Compare(targetDirectory, sourceDirectory) != 0)
        {
            BspAlreadyExistsForm.RelocationAction response = BspAlreadyExistsForm.RelocationAction.Merge;
            // The dialog appears only if the target exists and already has files or subfolders.
            // Otherwise the default Merge moves the files into a fresh or empty folder.
            if (Directory.Exists(targetDirectory) && (Directory.GetFiles(targetDirectory).Length > 0 || Directory.GetDirectories(targetDirectory).Length > 0))
                using (var f = new BspAlreadyExistsForm(targetDirectory, sourceDirectory))
                {
                    if (f.ShowModal() != System.Windows.Forms.DialogResult.OK)
                        throw new OperationCanceledException();
                    response = f.SelectedAction;
                }
            switch(response)
            {
                // Skip keeps what is already at the target and deletes the source instead of
                // moving it. On failure, Abort rethrows, Retry loops again, and any other button
                // ends the loop with the files left in place.
                case BspAlreadyExistsForm.RelocationAction.Skip:
                    bool deleted = false;
                    while (!deleted)
                        try
                        {
                            HostHelpers.RunWithProgress(() => FileHelper.DeleteFiles(sourceDirectory, Path.GetTempPath(), true), "Deleting " + sourceDirectory, "Deleting " + sourceDirectory + "...", true, null);
                            deleted = true;
                        }
                        catch (Exception ex)
                        {
                            switch (System.Windows.Forms.MessageBox.Show(ex.Message, "VisualKernel", System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore, System.Windows.Forms.MessageBoxIcon.Error))
                            {
                                case System.Windows.Forms.DialogResult.Abort: throw;
                                case System.Windows.Forms.DialogResult.Retry: break;
                                default: deleted = true; break;
                            }
                        }
                    break;
                case BspAlreadyExistsForm.RelocationAction.DeleteAndReplace:
                case BspAlreadyExistsForm.RelocationAction.Merge:
                    // The two ReportTaskCompletion/SkipCurrentTask calls line up with the two task
                    // names passed below. Merge skips the cleaning task, and DeleteAndReplace
                    // empties the target first. A failed move offers the same Abort/Retry/Ignore
                    // choice; Ignore returns with the move unfinished.
                    HostHelpers.DefaultContext.ExecuteSafe(w =>
                    {
                        if (response != BspAlreadyExistsForm.RelocationAction.DeleteAndReplace)
                            w.SkipCurrentTask();
                        else
                        {
                            if (Directory.Exists(targetDirectory))
                                FileHelper.DeleteFiles(targetDirectory, Path.GetTempPath(), true);
                            w.ReportTaskCompletion(true);
                        }
                        Directory.CreateDirectory(targetDirectory);
                        while (true)
                            try
                            {
                                FileHelper.MoveDirectory(sourceDirectory, targetDirectory);
                                w.ReportTaskCompletion(true);
                                break;
                            }
                            catch
                            (Exception ex)
                            {
                                // Here the dialog is raised through w.InvokeGUIAction, unlike the
                                // Skip branch, which calls MessageBox.Show directly.
                                switch (w.InvokeGUIAction<System.Windows.Forms.DialogResult>(() => System.Windows.Forms.MessageBox.Show(ex.Message, "VisualKernel", System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore, System.Windows.Forms.MessageBoxIcon.Error)))
                                {
                                    case System.Windows.Forms.DialogResult.Abort: throw;
                                    case System.Windows.Forms.DialogResult.Retry: break;
                                    default: return 0;
                                }
                            }

                        return 0;
                    }, "Relocating BSP...", 0, new[] { "Cleaning target folder...", "Moving BSP files..." });
                    break;
                default:
                    throw new OperationCanceledException();
            }

            // Runs only when files actually moved: registers the new location and reinitializes
            // the host statics.
            HostHelpers.BspManager.UpdateExistingBSPInstance(bsp, newDirectory);
            HostHelpers.InitializeStatics();
        }


        // For a multi-version BSP, the version subpath is kept under the new root. For example,
        // source C:\B\foo with bsp.Directory C:\B\foo\1.0 and target D:\foo gives D:\foo\1.0. This
        // relies on bsp.Directory starting with sourceDirectory.
        string bspDirectory = bsp.MultiVersionContext == null ? targetDirectory : targetDirectory + bsp.Directory.Substring(sourceDirectory.Length);
        if (bsp.MultiVersionContext != null)
            bsp.MultiVersionContext.Directory = targetDirectory;
        bsp.Directory = bspDirectory;
        bsp.SystemVariables["SYS:BSP_ROOT"] = bspDirectory;
        // Only MCU definition files under the old root (prefix compared ignoring case) get the new
        // prefix; files elsewhere keep their paths.
        foreach (var mcu in bsp.MCUs.EnsureNotNull())
            if (mcu.MCUDefinitionFile?.StartsWith(sourceDirectory, StringComparison.InvariantCultureIgnoreCase) == true)
                mcu.MCUDefinitionFile = targetDirectory + mcu.MCUDefinitionFile.Substring(sourceDirectory.Length);
        MessageDialogs.ShowInfo("The BSP location has been updated. Existing projects referencing this BSP will be updated automatically when you open them.");
    }

    /// <summary>
    /// Does nothing if the BSP is already multi-version. The version folder is bsp.Directory plus
    /// PackageVersion; for example, C:\B\foo with version 1.0 gives C:\B\foo\1.0.
    /// </summary>
    public static void EnableMultiVersion(LoadedBSP bsp)
    {
        if (bsp.MultiVersionContext != null)
            return;

        string versionDirectory = System.IO.Path.Combine(bsp.Directory, bsp.BSP.PackageVersion);
        // A leftover folder with that name must be deleted first; if the user declines, nothing
        // changes.
        if (Directory.Exists(versionDirectory))
        {
            if (!MessageDialogs.AskWarning($"Enabling concurrent version support for {bsp.BSP.PackageDescription} will move its contents to {versionDirectory} that already exists. Do you want to delete the old contents of {versionDirectory}?"))
                return;
            HostHelpers.RunWithProgress(() => Directory.Delete(versionDirectory, true), "VisualKernel", "Deleting " + versionDirectory + "...", false, null);
        }
        Directory.CreateDirectory(versionDirectory);
        // The destination lies inside the folder being moved from, so afterwards the old folder
        // holds only the version subfolder, which then becomes the root.
        HostHelpers.RunWithProgress(() => FileHelper.MoveDirectory(bsp.Directory, versionDirectory), "VisualKernel", "Moving " + bsp.Directory + " to " + versionDirectory + "...", false, null);
        File.WriteAllText(Path.Combine(bsp.Directory, "MultipleBSPVersions.txt"), MultiVersionMarkerText);
        bsp.MultiVersionContext = new MultiVersionContext { Directory = bsp.Directory };
        bsp.Directory = versionDirectory;

        new ExtendedBSPSummary(bsp, bsp.MultiVersionContext);
    }

    /// <summary>
    /// Turns a folder into a multi-version root (creating it if needed) by writing the marker,
    /// without moving any files.
    /// </summary>
    public static void MarkVersionDirectory(string location)
    {
        Directory.CreateDirectory(location);
        File.WriteAllText(Path.Combine(location, "MultipleBSPVersions.txt"), MultiVersionMarkerText);
    }

    /// <summary>
    /// Reverses EnableMultiVersion. Does nothing if the BSP is not multi-version, and throws if the
    /// root folder is gone.
    /// </summary>
    public static void DisableMultiVersion(LoadedBSP bsp)
    {
        if (bsp.MultiVersionContext == null)
            return;

        string newDir = bsp.MultiVersionContext.Directory;
        if (!Directory.Exists(newDir))
            throw new Exception("Nonexistent " + newDir);

        // Every other version found under the root will be deleted, so the user must confirm when
        // there are any; declining leaves everything as it was.
        var existingVersions = bsp.MultiVersionContext.AllBSPs.Where(b => b.Version != bsp.BSP.PackageVersion).Select(b => b.Version).ToArray();

        if (existingVersions.Length > 0)
        {
            string varray = string.Join(" ,", existingVersions);
            if (!MessageDialogs.AskYesNo($"Disabling concurrent version support for {bsp.BSP.PackageDescription} will delete the following versions of the package: {varray}. Proceed?"))
                return;
        }
        // Deletes every root subfolder except the current version's (names compared in lower case)
        // and every .bsplink file. One task is registered per folder plus a final one for the
        // links, matching the ReportTaskCompletion calls.
        var extraDirs = Directory.GetDirectories(newDir).Where(a => a.ToLower() != bsp.Directory.ToLower()).ToArray();
        var bspLinkFiles = Directory.GetFiles(newDir, "*.bsplink");
        if (extraDirs.Length > 0 || bspLinkFiles.Length > 0)
            HostHelpers.DefaultContext.Execute(w =>
            {
                foreach (var d in extraDirs)
                {
                    Directory.Delete(d, true);
                    w.ReportTaskCompletion(true);
                }
                foreach (var d in bspLinkFiles)
                    File.Delete(d);
                w.ReportTaskCompletion(true);
                return 0;
            }, "Removing other BSP versions", null, extraDirs.Select(a => "Deleting " + a + "...").AppendSlow("Deleting BSP links...").ToArray());

        // Moves the current version's contents up into the root, then drops the marker and points
        // the BSP back at the root with no context.
        HostHelpers.RunWithProgress(() => FileHelper.MoveDirectory(bsp.Directory, bsp.MultiVersionContext.Directory), "VisualKernel", "Moving " + bsp.Directory + " to " + bsp.MultiVersionContext.Directory + "...", false, null);

        File.Delete(Path.Combine(bsp.MultiVersionContext.Directory, "MultipleBSPVersions.txt"));
        bsp.Directory = newDir;
        bsp.MultiVersionContext = null;
    }
}
