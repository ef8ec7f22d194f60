/*
 * Collects a framework name, a root directory and NDK and Java module directories, then registers
 * them as an `AndroidFramework` in the given repository. On accept it validates the inputs and
 * rewrites the module directories as paths relative to the root. When requested, it copies the
 * root into the repository's installation directory for this dialog's ID, and the framework then
 * records no main source directory.
 */
using System;
using System.Windows.Forms;
using VisualGDB.Android.Frameworks;

internal partial class ImportFrameworkForm : BaseForm
{
    private readonly FrameworkRepository frameworkManager;
    /// <summary>
    /// Generated once per dialog as a braced GUID; it names both the installation directory and the
    /// framework, so repeated OK presses after an error reuse it.
    /// </summary>
    private readonly string uniqueID;

    /// <summary>
    /// Assigned only after validation and the optional copy succeed.
    /// </summary>
    public AndroidFramework Framework;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="frameworkManager">Repository to which the imported framework is added</param>
    public ImportFrameworkForm(FrameworkRepository frameworkManager)
    {
        InitializeComponent();
        this.frameworkManager = frameworkManager;
        uniqueID = "{" + Guid.NewGuid().ToString() + "}";
        ControlLayout.ApplyProductName(new Control[] { cbCopyFramework });
    }

    //Save data and close the form

    protected override void OnAccept(object sender, EventArgs e)
    {
        // Any failure is reported and `DialogResult` is reset to None, keeping the dialog open for
        // corrections.
        try
        {
            var ret = new CopyJob();
            if (txtFrameworkName.Text == "")
                throw new Exception("Please specify framework name");

            //Check main source directory
            ret.SourceDirectory = rootDirectory.Text;
            if (ret.SourceDirectory == "" || !System.IO.Directory.Exists(ret.SourceDirectory))
                throw new Exception("Root directory does not exist");

            //Read and check NDK module directories
            var ndkDirs = ndkDirsEditor.Values;
            var javaDirs = javaDirsEditor.Values;
            // Both arrays are rewritten in place, so the framework built below stores the relative
            // paths.
            ParseModuleDirs(ndkDirs, ret.SourceDirectory);
            ParseModuleDirs(javaDirs, ret.SourceDirectory);

            //Import framework
            ret.DestinationDirectory = frameworkManager.GetFrameworkInstallationDirectory(uniqueID);

            //Copy framework into the framework directory if needed
            if (cbCopyFramework.Checked)
            {
                HostHelpers.RunWithProgress(ret.Run, "Copying framework files", "VisualKernel is copying your framework to the framework directory...", true, null);
                // After copying, the main source directory is cleared so the framework does not
                // keep pointing at the original folder.
                ret.SourceDirectory = null;
            }

            Framework = new AndroidFramework
            {
                MainSourceDirectory = ret.SourceDirectory,
                Name = txtFrameworkName.Text,
                JavaModuleDirectories = javaDirs,
                NDKModuleDirectories = ndkDirs,
                UniqueID = uniqueID
            };

            frameworkManager.AddFramework(Framework);

            base.OnAccept(sender, e);
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
            this.DialogResult = System.Windows.Forms.DialogResult.None;
        }
    }

    /// <summary>
    /// Each entry must exist and start with `sourceDir` as a plain string prefix. The prefix and
    /// leading slashes are then stripped: root "C:\fw" and entry "C:\fw\jni\mod" give "jni\mod",
    /// while an entry equal to the root gives "".
    /// </summary>
    private static void ParseModuleDirs(string[] input, string sourceDir)
    {
        if (input == null)
            return;

        for (int i = 0; i < input.Length; i++)
        {
            var l = input[i];
            if (!System.IO.Directory.Exists(l))
                throw new Exception(l + " does not exist.");

            if (!l.StartsWith(sourceDir))
                throw new Exception(l + " is not located inside the root directory (" + sourceDir + ")");

            input[i] = l.Substring(sourceDir.Length).TrimStart(new []{'/', '\\'});
        }
    }

    private void rootDirectory_SelectionChanged(object sender, EventArgs e)
    {
        // Makes both list editors start browsing from the chosen root.
        ndkDirsEditor.DefaultValue = javaDirsEditor.DefaultValue = rootDirectory.Text;
    }

    #region UI

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    #endregion

    /// <summary>
    /// Carries both paths so `Run` takes no arguments and can be passed to `RunWithProgress` as a
    /// delegate.
    /// </summary>
    private sealed class CopyJob
    {
        public string SourceDirectory;
        public string DestinationDirectory;

        internal void Run()
        {
            FileHelper.CopyDirectory(SourceDirectory, DestinationDirectory, null);
        }
    }
}
