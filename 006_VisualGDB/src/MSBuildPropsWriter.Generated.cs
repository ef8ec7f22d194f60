/*
 * Generates the MSBuild property files that describe a toolchain, and provides the dialog that
 * sets up a GNU Make project. SaveToolchainProfile is the entry point. Unless forced, it returns
 * early when current props already exist. For embedded GCC toolchains it picks a switch definition
 * whose target regex matches. It then builds an MSBuildToolchainProfile under a progress
 * operation, generates the IntelliSense file plus toolchain.props, and the property page when a
 * switch list was found. It writes them beside the toolchain, falling back to the toolchain's
 * app-data directory. MakeProjectSetupForm lets the user create or reuse a Makefile and pick a
 * toolchain, and validates the choice before closing.
 */
using ZalmeZa.Commands;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Wizard.Toolchains;

internal class MSBuildPropsWriter
{
    public const String IntelliSenseFileName = "IntelliSense.props";
    public const String ToolchainPropsFileName = "toolchain.props";
    public const String PropertyPageFileName = "ToolchainPropertyPage.xml";
    public const String ProfilesFolderName = "ToolchainProfiles";
    /// <summary>
    /// HasToolchainProps searches toolchain.props for this exact text. Changing the number makes
    /// every existing props file count as missing, so a non-forced save regenerates it.
    /// </summary>
    public const String PropsFileVersionElement = "<ToolchainPropsFileVersion>2</ToolchainPropsFileVersion>";
    /// <summary>
    /// Resolved next to the executing assembly. The switch definitions and the property page
    /// templates used below are looked up under this folder.
    /// </summary>
    public static String MSBuildDirectory
    {
        get
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MSBuild");
        }
    }
    /// <summary>
    /// Joins a fixed root, the profiles folder, the sanitized host name and a toolchain name with
    /// backslashes. Hosts that fail IsValid throw. The toolchain name comes from the environment
    /// setup file when one is set, otherwise from GCC, then GXX, then the literal "gcc".
    /// </summary>
    public static string GetProfileRelativePath(ZalmeZa.Commands.RemoteHostSettings host, ToolchainDefinition toolchain)
    {
        if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(host))
            throw new Exception("Toolchain profile can only be used for remote toolchains");
        string toolchainName;
        if (!string.IsNullOrEmpty(toolchain.EnvironmentSetupFile))
            toolchainName = PathUtils.MakeSafeFileName(toolchain.EnvironmentSetupFile, PathUtils.NameKind.FileName);
        else
            toolchainName = PathUtils.MakeSafeFileName(toolchain?.GCC ?? toolchain?.GXX ?? "gcc", PathUtils.NameKind.FileName);
        return "VisualGDB\\" + "VisualKernel" + "\\" + ProfilesFolderName + "\\" + PathUtils.MakeSafeFileName(host.UserFriendlyHostName, PathUtils.NameKind.FileName) + "\\" + toolchainName;
    }
    /// <summary>
    /// Both files must exist and toolchain.props must carry the current version element. The
    /// IntelliSense file's contents are not inspected.
    /// </summary>
    public static bool HasToolchainProps(string directory)
    {
        if (File.Exists(Path.Combine(directory, IntelliSenseFileName)) && File.Exists(Path.Combine(directory, ToolchainPropsFileName)) && File.ReadAllText(Path.Combine(directory, ToolchainPropsFileName)).Contains(PropsFileVersionElement))
            return true;
        return false;
    }
    public static void SaveToolchainProfile(ManagedToolchain toolchain, TargetController controller, VariableManager variables, bool force)
    {
        ToolchainDefinition definition = toolchain.ComputedToolchain;
        string localDirectory = null;
        // A null controller counts as local. For a remote target localDirectory stays null, so the
        // checks and the save below use only the app-data directory.
        if (controller?.IsLocal ?? true)
            localDirectory = definition.Location;
        // Without force, current props in either the local directory or the app-data directory
        // make the whole save a no-op.
        if (!force)
        {
            if (localDirectory != null && HasToolchainProps(localDirectory))
                return;
            if (HasToolchainProps(toolchain.RelatedAppDataDirectory))
                return;
        }
        MSBuildSwitchList switchList = null;
        // Only embedded toolchains of the GCC subtype search for a switch definition. Every other
        // toolchain proceeds with a null switchList, which suppresses the property page.
        if (definition.BSPToolchainObject?.Toolchain?.ToolchainType == BSPEngine.ToolchainType.Embedded && definition.BSPToolchainObject.Toolchain.Subtype == BSPEngine.ToolchainSubtype.GCC)
        {
            String switchDirectory = Path.Combine(MSBuildDirectory, "TargetSpecificSwitches");
            Logger.Instance.Log("Trying to find a toolchain switch definition for the current toolchain in " + switchDirectory + "...");
            // Files are tried in the order Directory.GetFiles returns them, and the first match
            // wins. A file that fails to parse is logged and skipped rather than aborting the
            // search.
            foreach (String switchFile in Directory.GetFiles(switchDirectory, "*.xml"))
            {
                try
                {
                    Logger.Instance.Log("Trying " + switchFile + "...");
                    MSBuildSwitchList candidate = BSPEngine.XmlTools.LoadObject<MSBuildSwitchList>(switchFile, new Type[0]);
                    // A definition matches if its regex matches either the GNU target ID or the
                    // compatible target ID.
                    if (candidate.TargetRegex.Match(definition.BSPToolchainObject.Toolchain.GNUTargetID).Success || candidate.TargetRegex.Match(definition.BSPToolchainObject.Toolchain.CompatibleTargetID).Success)
                    {
                        // Dynamic fields are filled from the BSP directory before the candidate is
                        // kept, so the generated property page sees resolved values.
                        candidate.FillDynamicFields(definition.BSPToolchainObject.Directory);
                        switchList = candidate;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogException(ex, "Failed to parse a toolchain switch definition");
                }
            }
        }
        {
            // The default is the GCC compiler page. For IAR toolchains it is replaced by a page
            // chosen by the GNU target ID.
            String[] propertyPages = { "PropertyPages\\gcc\\compiler.xml" };
            if (BspPriorityComparer.GetBspToolchainSubtype(toolchain) == BSPEngine.ToolchainSubtype.IAR)
                propertyPages = new String[] { "PropertyPages\\iar\\" + definition.BSPToolchainObject.Toolchain.GNUTargetID + "\\compiler.xml" };
            // Page paths are written relative to the MSBuild folder and made absolute here, before
            // the builder receives them.
            for (int i = 0; i < propertyPages.Length; i++)
                propertyPages[i] = Path.Combine(MSBuildDirectory, propertyPages[i]);
            PropertyPageBuilder builder = new PropertyPageBuilder(controller, variables, toolchain, propertyPages, switchList);
            // The profile is built through the app services runner, which shows the title and two
            // step names. Exceptions are routed to the toolchain error handler.
            MSBuildToolchainProfile profile = HostHelpers.AppServices.Execute(new IOperationCallback<MSBuildToolchainProfile>(builder.BuildProfile), "Preparing toolchain for MSBuild...", new ErrorHandler2(DetailedErrorDialog.HandleToolchainException), new string[]
            {
                "Detecting standard settings",
                "Detecting conditional settings"
            });
            // The remote flag passed to the generators is the negation of this.
            bool isLocal = controller?.IsLocal ?? true;
            List<GeneratedFile> files = new List<GeneratedFile>();
            // The IntelliSense file comes first, then toolchain.props, then the property page when
            // a switch list exists.
            files.Add(profile.GenerateIntelliSenseFile(toolchain, isLocal == false));
            files.AddRange(GenerateToolchainProps(toolchain, variables, isLocal == false, profile.RelativeSysrootPath, switchList));
            try
            {
                // Throwing here deliberately reaches the catch block, so a toolchain with no local
                // directory is saved straight to app data.
                if (localDirectory == null)
                    throw new Exception("Cannot save toolchain profile locally");
                foreach (GeneratedFile file in files)
                    file.SaveTo(localDirectory);
            }
            catch
            {
                // On any failure, each file that may have been partly written locally is deleted,
                // with deletion errors ignored. Every file is then written to the app-data
                // directory.
                foreach (GeneratedFile file in files)
                {
                    try
                    {
                        if (localDirectory != null)
                            File.Delete(Path.Combine(localDirectory, file.FileName));
                    }
                    catch
                    {
                    }
                    file.SaveTo(toolchain.RelatedAppDataDirectory);
                }
            }
        }
    }
    /// <summary>
    /// Builds toolchain.props as text, line by line, and adds the property page XML when switchList
    /// is not null. Nothing is written to disk here; the caller saves the returned list.
    /// </summary>
    static List<GeneratedFile> GenerateToolchainProps(ManagedToolchain toolchain, VariableManager variables, bool isRemote, string sysrootPath, MSBuildSwitchList switchList)
    {
        PropsGenerationContext context = new PropsGenerationContext();
        context.Settings = variables;
        context.Toolchain = toolchain.ComputedToolchain;
        // Set only by the CXSTM8 and IAR branches. Only then is an ItemDefinitionGroup with BSP
        // include directories and macros emitted.
        System.Boolean hasExplicitBinaries = false;
        List<GeneratedFile> result = new List<GeneratedFile>();
        using (IndentedXmlWriter writer = new IndentedXmlWriter())
        {
            // Each IncreaseIndent is paired with a DecreaseIndent around the element it opens,
            // which keeps the output nesting consistent.
            writer.Write("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
            writer.IncreaseIndent();

            writer.Write("<PropertyGroup>");
            writer.IncreaseIndent();

            writer.Write(PropsFileVersionElement);

            // Local toolchains get full binary and path details. Remote ones only get the
            // environment file below.
            if (!isRemote)
            {
                // GCC is expanded and made relative to the toolchain location. Its directory and
                // file name drive the prefix and binary directory that follow.
                String gccPath = PathUtils.GetRelativePath(context.Toolchain.Location, context.Settings.ExpandVariables(context.Toolchain.GCC), false);
                String binaryDirectory = Path.GetDirectoryName(gccPath);
                String gccName = Path.GetFileName(gccPath);
                String subtype = null;
                String prefix;
                // The prefix is the name minus its last seven characters. For example,
                // "arm-none-eabi-gcc.exe" (21 characters) gives "arm-none-eabi-" (14 characters).
                if (gccName.EndsWith("gcc.exe", StringComparison.InvariantCultureIgnoreCase) || gccName.EndsWith("g++.exe", StringComparison.InvariantCultureIgnoreCase))
                    prefix = gccName.Substring(0, gccName.Length - 7);
                else if (toolchain != null && ((toolchain.BSPToolchain?.Toolchain?.Subtype == BSPEngine.ToolchainSubtype.ARMCC)))
                {
                    prefix = "";
                    subtype = "armcc";
                }
                else if (toolchain != null && ((toolchain.BSPToolchain?.Toolchain?.Subtype == BSPEngine.ToolchainSubtype.CXSTM8)))
                {
                    prefix = "";
                    subtype = "cxstm8";
                    writer.Write("");
                    writer.Write("<GCCBinaryName>" + toolchain.BSPToolchain.Toolchain.GCCExecutable + "</GCCBinaryName>");
                    writer.Write("<GXXBinaryName>" + (toolchain.BSPToolchain.Toolchain.GXXExecutable ?? toolchain.BSPToolchain.Toolchain.GCCExecutable) + "</GXXBinaryName>");
                    writer.Write("<AssemblerBinaryName>" + toolchain.BSPToolchain.Toolchain.ASExecutable + "</AssemblerBinaryName>");
                    writer.Write("<GCCBinaryNameForLinking>" + toolchain.BSPToolchain.Toolchain.LDExecutable + "</GCCBinaryNameForLinking>");
                    writer.Write("<GXXBinaryNameForLinking>" + toolchain.BSPToolchain.Toolchain.LDExecutable + "</GXXBinaryNameForLinking>");
                    writer.Write("");
                    hasExplicitBinaries = true;
                }
                else if (toolchain != null && ((toolchain.BSPToolchain?.Toolchain?.Subtype == BSPEngine.ToolchainSubtype.ARMClang)))
                {
                    prefix = "";
                    subtype = "armclang";
                }
                else if (toolchain != null && ((toolchain.BSPToolchain?.Toolchain?.Subtype == BSPEngine.ToolchainSubtype.IAR)))
                {
                    prefix = "";
                    subtype = "iar";
                    writer.Write("");
                    writer.Write("<GCCBinaryName>" + toolchain.BSPToolchain.Toolchain.GCCExecutable + "</GCCBinaryName>");
                    writer.Write("<AssemblerBinaryName>" + toolchain.BSPToolchain.Toolchain.ASExecutable + "</AssemblerBinaryName>");
                    writer.Write("<GCCBinaryNameForLinking>" + toolchain.BSPToolchain.Toolchain.LDExecutable + "</GCCBinaryNameForLinking>");
                    writer.Write("<GNUToolchainTarget>" + toolchain.BSPToolchain.Toolchain.GNUTargetID + "</GNUToolchainTarget>");
                    writer.Write("");
                    hasExplicitBinaries = true;
                }
                else
                {
                    // Any other executable name stops generation entirely, so no props file is
                    // produced.
                    throw new Exception("GCC executable " + gccPath + " does not end with gcc.exe or g++.exe and the toolchain is not marked as a Keil-based. The current version of " + "VisualKernel" + " cannot use this toolchain.");
                }
                // A path such as "$(ToolchainDir)\bin" becomes "bin", which is then emitted as
                // "$(ToolchainDir)/bin".
                if (binaryDirectory.StartsWith("$(ToolchainDir)"))
                    binaryDirectory = binaryDirectory.Substring("$(ToolchainDir)".Length).TrimStart(new[] { '/', '\\' });
                writer.Write("<GNUToolchainPrefix>" + prefix + "</GNUToolchainPrefix>");
                writer.Write("<GNUToolchainBinaryDirectory>$(ToolchainDir)/" + binaryDirectory + "</GNUToolchainBinaryDirectory>");

                // With no BSP the type defaults to Embedded. A prefix containing "linux" in any
                // case, such as "arm-linux-gnueabihf-", reclassifies it as Linux.
                BSPEngine.ToolchainType toolchainType = context.Toolchain.BSPToolchainObject?.Toolchain?.ToolchainType ?? BSPEngine.ToolchainType.Embedded;

                if (toolchainType == BSPEngine.ToolchainType.Embedded && prefix != null && prefix.IndexOf("linux", StringComparison.InvariantCultureIgnoreCase) != -1)
                    toolchainType = BSPEngine.ToolchainType.Linux;

                writer.Write(string.Format("<GNUToolchainType>{0}</GNUToolchainType>", toolchainType));

                if (subtype != null)
                    writer.Write("<GNUToolchainSubtype>" + subtype + "</GNUToolchainSubtype>");
                // Each extra directory goes through MapExtraPathDirectory, and the results are
                // joined with semicolons.
                if ((context.Toolchain.AdditionalPathDirectories?.Length ?? 0) > 0)
                {
                    string extraPath = string.Join(";", context.Toolchain.AdditionalPathDirectories.Select(context.MapExtraPathDirectory).ToArray());
                    writer.Write("<GNUToolchainExtraPath>" + extraPath + "</GNUToolchainExtraPath>");
                }

                if (!String.IsNullOrEmpty(sysrootPath) && !isRemote)
                    writer.Write("<GNUToolchainSysroot>$(ToolchainDir)/" + sysrootPath + "</GNUToolchainSysroot>");

                String workarounds = context.Toolchain.BSPToolchainObject?.Toolchain?.Workarounds;
                if (workarounds != null)
                    writer.Write("<GNUToolchainWorkarounds>" + workarounds + "</GNUToolchainWorkarounds>");

                if (context.Toolchain.BSPToolchainObject?.Toolchain?.RequiresExplicitSysrootSpecification == true && !isRemote)
                    writer.Write("<GNUToolchainRequiresExplicitSysroot>true</GNUToolchainRequiresExplicitSysroot>");

                String commonFlags = context.Toolchain.BSPToolchainObject?.Toolchain?.CompilationFlags?.COMMONFLAGS;
                if (commonFlags != null && commonFlags != "")
                    writer.Write("<GNUToolchainCOMMONFLAGS>" + commonFlags + "</GNUToolchainCOMMONFLAGS>");

                // The linker name is emitted only when it starts with the BSP prefix, and it is
                // emitted with that prefix stripped. For example, prefix "arm-none-eabi-" and LD
                // "arm-none-eabi-gcc" give "gcc".
                String linker = context.Toolchain.BSPToolchainObject?.Toolchain?.LDExecutable;
                if (linker != null && context.Toolchain.BSPToolchainObject.Toolchain.Prefix != null && linker.StartsWith(context.Toolchain.BSPToolchainObject.Toolchain.Prefix))
                {
                    linker = linker.Substring(context.Toolchain.BSPToolchainObject.Toolchain.Prefix.Length);
                    writer.Write("<GCCBinaryNameForLinking>" + linker + "</GCCBinaryNameForLinking>");
                    writer.Write("<GXXBinaryNameForLinking>" + linker + "</GXXBinaryNameForLinking>");
                }
                // This points next to the props file, at the page generated below under the same
                // file name.
                if (switchList != null)
                    writer.Write("<GNUToolchainPropertyPage>$(MSBuildThisFileDirectory)" + PropertyPageFileName + "</GNUToolchainPropertyPage>");
            }
            else
            {
                // Remote toolchains record only the environment setup file, and only when one is
                // set.
                if (!string.IsNullOrEmpty(context.Toolchain.EnvironmentSetupFile))
                    writer.Write("<GNUToolchainEnvironmentFile>" + context.Toolchain.EnvironmentSetupFile + "</GNUToolchainEnvironmentFile>");
            }
            writer.DecreaseIndent();
            writer.Write("</PropertyGroup>");
            // Each value is emitted as "%(ClCompile.X);value", so the project's own metadata comes
            // before the BSP include directories and macros. Nothing is written when both lists
            // are empty.
            if (hasExplicitBinaries)
            {
                Dictionary<String, String> itemDefinitions = new Dictionary<string, string>();
                BSPEngine.ToolFlags flags = context.Toolchain.BSPToolchainObject?.Toolchain?.CompilationFlags;
                if (flags != null)
                {
                    if (!MeldeTia.Tools.DataExtensions.IsNullOrEmpty(flags.IncludeDirectories))
                        itemDefinitions["AdditionalIncludeDirectories"] = string.Join(";", flags.IncludeDirectories);
                    if (!MeldeTia.Tools.DataExtensions.IsNullOrEmpty(flags.PreprocessorMacros))
                        itemDefinitions["PreprocessorDefinitions"] = string.Join(";", flags.PreprocessorMacros);
                }
                if (itemDefinitions.Count > 0)
                {
                    writer.Write("");
                    writer.Write("<ItemDefinitionGroup>");
                    writer.IncreaseIndent();
                    writer.Write("<ClCompile>");
                    writer.IncreaseIndent();
                    foreach (KeyValuePair<String, String> item in itemDefinitions)
                        writer.Write("<" + item.Key + ">%(ClCompile." + item.Key + ");" + item.Value + "</" + item.Key + ">");
                    writer.DecreaseIndent();
                    writer.Write("</ClCompile>");
                    writer.DecreaseIndent();
                    writer.Write("</ItemDefinitionGroup>");
                }
            }
            // One conditional PropertyGroup is written per built-in BSP, setting BSP_ROOT relative
            // to the toolchain with forward slashes. A failure is logged, and the rest of the file
            // is still written.
            if (toolchain.BSPToolchain?.Toolchain?.BuiltInBSPs != null)
            {
                try
                {
                    foreach (BSPEngine.LoadedBSP bsp in toolchain.BSPToolchain.LoadBuiltInBSPs())
                    {
                        writer.Write("<PropertyGroup Condition=\"'$(BSP_ID)' == '" + bsp.BSP.PackageID + "'\">");
                        string bspRoot = PathUtils.GetRelativePath(toolchain.Location, bsp.Directory, false).Replace('\\', '/');
                        writer.IncreaseIndent();
                        writer.Write("<BSP_ROOT>$(ToolchainDir)/" + bspRoot + "</BSP_ROOT>");
                        writer.DecreaseIndent();
                        writer.Write("</PropertyGroup>");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogException(ex, "failed to save built-in BSP information to the toolchain properties file");
                }
            }
            // The IntelliSense props are imported only during design-time builds, and only if that
            // file exists beside this one.
            writer.Write("<Import Condition=\"('$(DesignTimeBuild)' == 'true') and Exists('$(MSBuildThisFileDirectory)" + IntelliSenseFileName + "')\" Project=\"$(MSBuildThisFileDirectory)" + IntelliSenseFileName + "\"/>");
            writer.DecreaseIndent();
            writer.Write("</Project>");
            result.Add(new GeneratedFile { Contents = writer.ToString(), FileName = ToolchainPropsFileName });
        }
        // Each switch group becomes a category. The descriptions fall back to the display name,
        // then to the internal name. Each switch writes its own entry, indented with a tab.
        if (switchList != null)
            using (StringWriter pageWriter = new StringWriter())
            {
                pageWriter.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                pageWriter.WriteLine("<Rule Name=\"ToolchainProperties\" DisplayName=\"" + switchList.Name + "\" PageTemplate=\"generic\" Description=\"" + (switchList.Description ?? switchList.Name) + "\" SwitchPrefix=\"-\" xmlns=\"http://schemas.microsoft.com/build/2009/properties\">");
                pageWriter.WriteLine("\t<Rule.Categories>");
                foreach (MSBuildSwitchList.SwitchGroup group in switchList.Groups)
                    pageWriter.WriteLine("\t\t<Category Name=\"" + group.InternalName + "\" DisplayName=\"" + (group.DisplayName ?? group.InternalName) + "\" Description=\"" + (group.Description ?? group.DisplayName ?? group.InternalName) + "\"/>");
                pageWriter.WriteLine("\t</Rule.Categories>");
                pageWriter.WriteLine("\t<Rule.DataSource>");
                // Values are stored in the project file per configuration, under the
                // ToolchainSettingsContainer item type.
                pageWriter.WriteLine("\t\t<DataSource Persistence=\"ProjectFile\" ItemType=\"ToolchainSettingsContainer\" Label=\"\" HasConfigurationCondition=\"true\" />");
                pageWriter.WriteLine("\t</Rule.DataSource>");
                pageWriter.WriteLine();
                foreach (MSBuildSwitchList.SwitchGroup group in switchList.Groups)
                    foreach (MSBuildSwitchList.Switch sw in group.Switches)
                        sw.Output(pageWriter, "\t", group);
                pageWriter.WriteLine("</Rule>");
                result.Add(new GeneratedFile { Contents = pageWriter.ToString(), FileName = PropertyPageFileName });
            }
        return result;
    }

    /// <summary>
    /// Carries the definition and variables so that MapExtraPathDirectory can be used as a Select
    /// delegate.
    /// </summary>
    private sealed class PropsGenerationContext
    {
        public ToolchainDefinition Toolchain;
        public VariableManager Settings;

        /// <summary>
        /// Expands variables, makes the directory relative to the toolchain location, and prefixes
        /// it with $(ToolchainDir)/.
        /// </summary>
        internal string MapExtraPathDirectory(string directory)
        {
            return "$(ToolchainDir)/" + PathUtils.GetRelativePath(this.Toolchain.Location, this.Settings.ExpandVariables(directory), false);
        }
    }
}
public class MakeProjectSetupForm : BaseForm
{
    String projectDirectory;
    bool requireToolchain;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.RadioButton rbNew;
    private PathTextBox fsNew;
    private System.Windows.Forms.RadioButton rbExisting;
    private PathTextBox fsExisting;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private ToolchainSelectionControl toolchainSelectionControl1;
    /// <summary>
    /// The default Makefile path is "Makefile" in the given directory. An existing file selects
    /// reuse; otherwise create is selected. The selector is initialized with a target built from
    /// the type and host and with the preferred toolchain for the given key, using an empty key
    /// when no toolchain is passed.
    /// </summary>
    public MakeProjectSetupForm(String directory, BSPEngine.ToolchainType toolchainType, RemoteHostSettings host, bool showToolchainSelection, VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain)
    {
        this.InitializeComponent();
        ControlLayout.ApplyProductName(new System.Windows.Forms.Control[] { this.label1 });
        this.projectDirectory = directory;
        this.fsExisting.BaseDirectory = this.fsNew.BaseDirectory = directory;
        String makefile = Path.Combine(directory, "Makefile");
        if (File.Exists(makefile))
        {
            // Checking a radio fires its CheckedChanged handler, which enables the matching path
            // box; both boxes start disabled.
            this.rbExisting.Checked = true;
            this.fsExisting.Text = makefile;
        }
        else
        {
            this.rbNew.Checked = true;
            this.fsNew.Text = makefile;
        }
        ToolchainSelectionControl selector = this.toolchainSelectionControl1;
        BuildTarget target = new BuildTarget(toolchainType, host);
        BSPEngine.ToolchainKey key = toolchain == null ? new BSPEngine.ToolchainKey() : toolchain.Key;
        selector.Initialize(target, DefaultSettings.GetPreferredToolchain(key));
        // The same flag hides the selector and turns off the toolchain check in OnAccept.
        this.toolchainSelectionControl1.Visible = this.requireToolchain = showToolchainSelection;
    }
    public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain SelectedToolchain
    {
        get
        {
            return this.toolchainSelectionControl1.SelectedToolchain;
        }
    }
    public bool UseExistingMakefile
    {
        get
        {
            return this.rbExisting.Checked;
        }
    }
    /// <summary>
    /// Returns the text of whichever path box belongs to the checked radio.
    /// </summary>
    public string MakefilePath
    {
        get
        {
            if (this.rbNew.Checked) return this.fsNew.Text;
            return this.fsExisting.Text;
        }
    }

    private void rbNew_CheckedChanged(System.Object sender, System.EventArgs e)
    {
        this.fsNew.Enabled = this.rbNew.Checked;
    }
    /// <summary>
    /// The warning label and icon are enabled only while reuse is selected.
    /// </summary>
    private void rbExisting_CheckedChanged(System.Object sender, System.EventArgs e)
    {
        this.fsExisting.Enabled = this.label1.Enabled = this.pictureBox1.Enabled = this.rbExisting.Checked;
    }

    /// <summary>
    /// Checks run in order: toolchain, then that the file exists when reusing, then overwrite
    /// confirmation when creating. Setting DialogResult to None keeps the dialog open, and
    /// base.OnAccept runs only when every check passes.
    /// </summary>
    protected override void OnAccept(System.Object sender, System.EventArgs e)
    {
        if (this.requireToolchain && SelectedToolchain == null)
        {
            MessageDialogs.ShowError("Please select a toolchain", new System.Object[]
            {
    
            });
            this.DialogResult = System.Windows.Forms.DialogResult.None;
            return;
        }
        if (this.UseExistingMakefile)
        {
            if (!File.Exists(this.MakefilePath))
            {
                MessageDialogs.ShowError(string.Concat(new object[]
                {
                    this.MakefilePath,
                    " does not exist."
                }), new object[0]);
                this.DialogResult = DialogResult.None;
                return;
            }
        }
        else if (File.Exists(this.MakefilePath) && !MessageDialogs.AskYesNo(this.MakefilePath + " already exists. Overwrite?", new object[0]))
        {
            this.DialogResult = DialogResult.None;
            return;
        }
        base.OnAccept(sender, e);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing == true && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Both path boxes start disabled here; the CheckedChanged handlers wired below enable one once
    /// the constructor checks a radio.
    /// </summary>
    void InitializeComponent()
    {
        this.rbNew = new System.Windows.Forms.RadioButton();
        this.fsNew = new PathTextBox();
        this.rbExisting = new System.Windows.Forms.RadioButton();
        this.fsExisting = new PathTextBox();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.label1 = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.toolchainSelectionControl1 = new ToolchainSelectionControl();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.SuspendLayout();
        this.rbNew.AutoSize = true;
        this.rbNew.Location = new System.Drawing.Point(12, 12);
        this.rbNew.Name = "rbNew";
        this.rbNew.Size = new System.Drawing.Size(134, 17);
        this.rbNew.TabIndex = 8;
        this.rbNew.TabStop = true;
        this.rbNew.Text = "Create a new Makefile:";
        this.rbNew.UseVisualStyleBackColor = true;
        this.rbNew.CheckedChanged += new EventHandler(this.rbNew_CheckedChanged);
        this.fsNew.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top);
        this.fsNew.Enabled = false;
        this.fsNew.Location = new System.Drawing.Point(161, 10);
        this.fsNew.MinimumSize = new System.Drawing.Size(100, 20);
        this.fsNew.ControlName = "fsNew";
        this.fsNew.Filter = null;
        this.fsNew.Size = new System.Drawing.Size(392, 23);
        this.fsNew.TabIndex = 9;
        this.rbExisting.AutoSize = true;
        this.rbExisting.Location = new System.Drawing.Point(12, 41);
        this.rbExisting.Name = "rbExisting";
        this.rbExisting.Size = new System.Drawing.Size(140, 17);
        this.rbExisting.TabIndex = 8;
        this.rbExisting.TabStop = true;
        this.rbExisting.Text = "Reuse existing Makefile:";
        this.rbExisting.UseVisualStyleBackColor = true;
        this.rbExisting.CheckedChanged += new EventHandler(this.rbExisting_CheckedChanged);
        this.fsExisting.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top);
        this.fsExisting.Enabled = false;
        this.fsExisting.Location = new System.Drawing.Point(161, 39);
        this.fsExisting.MinimumSize = new System.Drawing.Size(100, 20);
        this.fsExisting.ControlName = "fsExisting";
        this.fsExisting.Filter = null;
        this.fsExisting.Size = new System.Drawing.Size(392, 23);
        this.fsExisting.TabIndex = 9;
        this.pictureBox1.Image = VisualGDB.Properties.Resources.WarningHS;
        this.pictureBox1.Location = new System.Drawing.Point(37, 65);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(16, 24);
        this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
        this.pictureBox1.TabIndex = 11;
        this.pictureBox1.TabStop = false;
        this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label1.Location = new System.Drawing.Point(59, 65);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(403, 24);
        this.label1.TabIndex = 10;
        this.label1.Text = "Warning! Use only Makefiles generated by {ProductName} 4.0 or higher.";
        this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(9, 103);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(57, 13);
        this.label2.TabIndex = 12;
        this.label2.Text = "Toolchain:";
        this.toolchainSelectionControl1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top);
        this.toolchainSelectionControl1.Location = new System.Drawing.Point(84, 99);
        this.toolchainSelectionControl1.ControlName = "toolchainSelectionControl1";
        this.toolchainSelectionControl1.ShowManageButton = false;
        this.toolchainSelectionControl1.Size = new System.Drawing.Size(469, 23);
        this.toolchainSelectionControl1.TabIndex = 13;
        this.ClientSize = new System.Drawing.Size(563, 189);
        this.Controls.Add(this.toolchainSelectionControl1);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.pictureBox1);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.fsExisting);
        this.Controls.Add(this.rbExisting);
        this.Controls.Add(this.fsNew);
        this.Controls.Add(this.rbNew);
        this.Name = "MakeBuildSubsystemSetupForm";
        this.Text = "Setup GNU Make project";
        this.Controls.SetChildIndex(this.rbNew, 0);
        this.Controls.SetChildIndex(this.fsNew, 0);
        this.Controls.SetChildIndex(this.rbExisting, 0);
        this.Controls.SetChildIndex(this.fsExisting, 0);
        this.Controls.SetChildIndex(this.label1, 0);
        this.Controls.SetChildIndex(this.pictureBox1, 0);
        this.Controls.SetChildIndex(this.label2, 0);
        this.Controls.SetChildIndex(this.toolchainSelectionControl1, 0);
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
