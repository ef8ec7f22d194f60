/*
 * Builds the list of custom wizards for an Add New Item dialog from the .vsdir files in the
 * WizardTemplates folder, and runs the wizard the user picks. Each .vsdir line names a template
 * file that has to carry a "Wizard=" GUID line. The icon is loaded from the package assembly by
 * the resource id in that line. After the dialog, the chosen GUID is instantiated as an IDTWizard,
 * the current solution is closed, and the wizard is executed with the chosen name and folder. The
 * last folder used is stored under a per-user registry key and offered again next time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.VSPackage;

static class WizardTemplateLoader
{
    [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string libraryName);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetModuleHandle(string module);

    [DllImport("User32.dll")]
    private static extern IntPtr LoadIcon(IntPtr lpInstance, IntPtr lpIconName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public static void ShowAddNewItemWizard(VisualGDBPackageCommon visualGdbPackage)
    {
        List<AddNewProjectItemWindow.Item> items = new List<AddNewProjectItemWindow.Item>();
        // The template folder is found next to the assembly that defines VisualGDBSettings, and
        // icons are loaded from the package assembly.
        string wizardDir = Path.Combine(Path.GetDirectoryName(typeof(VisualGDBSettings).Assembly.Location), "WizardTemplates");
        string dllName = typeof(VisualGDBPackageCommon).Assembly.Location;

        // This key may be null. In that case the default location falls back to c:\projects and
        // nothing is saved.
        RegistryKey wizardRegKey = ServiceLocator.OpenCurrentUserKey("Preferences\\Wizards", true);

        foreach (string dirFile in Directory.GetFiles(wizardDir, "*.vsdir"))
            foreach(string descLine in File.ReadAllLines(dirFile))
            {
                string[] parts = descLine.Split('|');
                // A line needs at least nine '|' fields. Field 0 is the template file, 2 is the
                // display name, 6 is the icon resource id, and 8 is the base file name. Shorter
                // lines are ignored.
                if (parts.Length >= 9)
                {
                    string itemLocation = Path.Combine(wizardDir, parts[0]);
                    if (!File.Exists(itemLocation))
                        continue;
                    string wizPrefix = "Wizard=";
                    // guidLine is null when the file has no "Wizard=" line. Trim then throws, and
                    // the catch below skips the entry, just as it does for a GUID that cannot be
                    // parsed.
                    string guidLine = File.ReadAllLines(itemLocation).FirstOrDefault(x => x.StartsWith(wizPrefix))?.Substring(wizPrefix.Length)?.Trim();
                    Guid wizGuid;

                    try
                    {
                        wizGuid = new Guid(guidLine.Trim('{', '}'));
                    }
                    catch
                    {
                        continue;
                    }

                    IntPtr icon = IntPtr.Zero;

                    AddNewProjectItemWindow.Item item = new AddNewProjectItemWindow.Item()
                    {
                        FileNameBase = parts[8],
                        Name = parts[2],
                        Type = AddNewProjectItemWindow.ItemType.CustomWizard,
                        Tag = wizGuid
                    };

                    try
                    {
                        IntPtr module = LoadLibrary(dllName);
                        if (module != IntPtr.Zero)
                        {
                            // The number in field 6 is passed as an integer resource id rather
                            // than a name. A parse or load failure is swallowed and only leaves
                            // the item without a custom icon.
                            icon = LoadIcon(module, (IntPtr)int.Parse(parts[6]));
                            item.CustomIconSource = Imaging.CreateBitmapSourceFromHIcon(icon, new Int32Rect(0, 0, 32, 32), BitmapSizeOptions.FromWidthAndHeight(32, 32));
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // The bitmap source has already been created at this point, so the native
                        // icon handle can be released.
                        if (icon != IntPtr.Zero)
                            DestroyIcon(icon);
                    }

                    items.Add(item);
                }
            }

        // Items are shown sorted by display name.
        items.Sort((a, b) => a.Name.CompareTo(b.Name));

        var results = AddNewProjectItemWindow.Run(items.ToArray(), wizardRegKey?.GetValue("DefaultProjectLocation") as string ?? @"c:\projects", new WizardCallbacks());
        // Only items from this loader carry a Guid tag. A cancelled dialog or any other selection
        // does nothing.
        if (results.Item?.Tag is Guid wizardGuid)
        {
            Guid wizardInterfaceGuid = typeof(EnvDTE.IDTWizard).GUID;
            EnvDTE.IDTWizard wiz = visualGdbPackage.CreateInstance(ref wizardGuid, ref wizardInterfaceGuid, typeof(EnvDTE.IDTWizard)) as EnvDTE.IDTWizard;
            IVsShell shellService = visualGdbPackage.GetService<SVsShell, IVsShell>();
            object installDirObj;
            shellService.GetProperty((int)__VSSPROPID.VSSPROPID_InstallDirectory, out installDirObj);
            string installDir = installDirObj as string ?? throw new Exception("Unknown installation directory");
            // The install directory is normalised to end with a backslash before it is passed to
            // the wizard.
            if(!installDir.EndsWith("\\"))
                installDir += "\\";

            // Context parameters passed to the wizard by ref: the project name, the full target
            // path (location plus name), the install directory, a true flag and an empty string.
            object[] args = { null, results.FinalName, Path.Combine(results.Location, results.FinalName), installDir, true, "" };

            wizardRegKey?.SetValue("DefaultProjectLocation", results.Location);

            // The open solution is closed without saving before the wizard runs.
            visualGdbPackage.DTE.Solution.Close(false);

            object[] wizNewCustomDialogs = new object[0];
            EnvDTE.wizardResult wizRes = EnvDTE.wizardResult.wizardResultCancel;

            wiz.Execute(visualGdbPackage.DTE, IntPtr.Zero, ref args, ref wizNewCustomDialogs, ref wizRes);
        }
    }

    private class WizardCallbacks : AddNewProjectItemWindow.INewProjectWindowItemCallbacks
    {
        /// <summary>
        /// Returns the chosen folder, or null when the user cancels.
        /// </summary>
        public string BrowseForFolder(string currentFolder)
        {
            FolderPicker dlg = new FolderPicker(null);
            dlg.SetSelectedPath(currentFolder);
            using (dlg)
            {
                if (dlg.ShowModal() == System.Windows.Forms.DialogResult.OK)
                    return dlg.GetSelectedPath();
            }

            return null;
        }

        public string GetUniqueItemName(string root, string filenameBase)
        {
            string baseName = FileEditorResolver.GetFileNameWithoutExtension(filenameBase);
            string extension = FileEditorResolver.GetExtension(filenameBase);
            // The bare name is never tried. Suffixes run from 1 to 99, so "main.cpp" yields
            // "main1.cpp", then "main2.cpp", skipping any name already used by a file or a
            // directory.
            for (int suffix = 1; suffix < 100; suffix++)
            {
                string candidateName = string.Format("{0}{1}{2}", baseName, suffix, extension);
                bool validName = !File.Exists(Path.Combine(root, candidateName)) && !Directory.Exists(Path.Combine(root, candidateName));
                if (validName)
                    return candidateName;
            }
            // Reached only when all 99 suffixed names are taken.
            throw new Exception("Failed to generate a unique item name for " + baseName + extension);
        }
    }
}
