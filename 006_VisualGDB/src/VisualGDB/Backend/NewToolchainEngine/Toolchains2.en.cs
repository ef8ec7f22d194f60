/*
 * Turns a choice in the toolchain list into a registered toolchain key. Each entry derives from a
 * common base that holds an icon and caption and implements Run. The file-based providers ask the
 * user for a file, either locally or through a remote file dialog. They then try to reuse a
 * toolchain.xml or CustomToolchain.xml summary found beside it. Otherwise they build a definition
 * through an edit form or an external importer, write the summary back when they can, and create a
 * link under local app data. Closing a dialog without confirming throws
 * OperationCanceledException, and the multi-step importer splits the same flow into a token that
 * loads first and imports and saves later.
 */
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF.Wizards.Toolchains;
using VisualGDB.Wizard.Toolchains;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace VisualGDB.Backend.NewToolchainEngine
{
  /// <summary>
  /// Common shape for entries in the toolchain list: a fixed icon and caption set once in the
  /// constructor, and Run, which does the selection and returns the key of the toolchain it
  /// produced.
  /// </summary>
  public abstract class BasicToolchainProviderBase
  {
    public ToolchainProviderIcon Icon { get; }

    public string Text { get; }

    public abstract ToolchainKey Run();

    protected BasicToolchainProviderBase(
      ToolchainProviderIcon icon,
      string text)
    {
      this.Icon = icon;
      this.Text = text;
    }
  }
}

/// <summary>
/// Location passed from an importer's FindToolchain to its GetDefinition: the toolchain directory
/// plus an identifier; the path-only constructor leaves Identifier null.
/// </summary>
public struct ToolchainImportSource
{
  public string Directory;
  public string Identifier;

  public ToolchainImportSource(string path)
  {
    this.Directory = path;
    this.Identifier = null;
  }
}

/// <summary>
/// Lets the user point at a debugger executable or a toolchain.xml, reuses a summary from the
/// toolchain root when possible, and otherwise describes the toolchain through ToolchainEditForm.
/// </summary>
public class GdbLocatorToolchainProvider : BasicToolchainProviderBase
{
  public GdbLocatorToolchainProvider()
    : base(ToolchainProviderIcon.OpenFile, "Select a third-party toolchain by locating gdb.exe...")
  {
  }

  public override ToolchainKey Run()
  {
    OpenFileDialog openFileDialog = new OpenFileDialog()
    {
      Filter = "GDB executable|*gdb*.exe|Toolchain XML files|toolchain.xml|All executables|*.exe",
      Title = "Locate GDB from the toolchain"
    };
    bool? nullable = openFileDialog.ShowDialog();
    // A null result counts as a cancel, just like false.
    if (nullable != true)
      throw new OperationCanceledException();
    LoadedToolchain loadedToolchain1 = null;
    bool forceBackup;
    string path;
    string directoryName;
    try
    {
      // Here forceBackup only decides whether the user is asked before an existing summary is
      // reused; a directly picked .xml file is reused without asking.
      forceBackup = false;
      if (Path.GetExtension(openFileDialog.FileName).ToLower() == ".xml")
      {
        path = openFileDialog.FileName;
      }
      else
      {
        forceBackup = true;
        // The executable is taken to sit one level below the toolchain root, so two
        // GetDirectoryName calls climb to it: D:\tc\bin\x-gdb.exe gives D:\tc, and the summary is
        // looked up as D:\tc\toolchain.xml.
        directoryName = Path.GetDirectoryName(Path.GetDirectoryName(openFileDialog.FileName));
        path = Path.Combine(directoryName, "toolchain.xml");
      }
      if (File.Exists(path))
      {
        Toolchain toolchain = XmlTools.LoadObject<Toolchain>(path);
        // LoadedToolchain.Load reads the summary again from its directory; declining the question
        // leaves loadedToolchain1 null, so control falls through to the edit form.
        if (!forceBackup || MessageDialogs.AskYesNo("Reuse toolchain summary from {0}?", path))
          loadedToolchain1 = LoadedToolchain.Load(new ToolchainSource.Other(Path.GetDirectoryName(path)), null);
      }
    }
    catch (Exception ex)
    {
      // Any failure while reading or parsing the summary is shown to the user and then treated
      // like a missing summary, so the edit form below still runs.
      MessageDialogs.HandleException(ex);
    }
    bool flag1 = false;
    if (loadedToolchain1 == null)
    {
      ToolchainEditForm toolchainEditForm = new ToolchainEditForm(openFileDialog.FileName);
      // The form is seeded with the picked file; a result other than OK, or a form that yields no
      // toolchain, ends as a cancel.
      if (toolchainEditForm.RunDialog() == DialogResult.OK)
        loadedToolchain1 = toolchainEditForm.GetLoadedToolchain();
      if (loadedToolchain1 == null)
        throw new OperationCanceledException();
      // Writing the summary into the toolchain directory lets later picks reuse it; only an I/O or
      // permission failure sets flag1, and other exceptions are ignored with flag1 left false.
      try
      {
        string path1 = Path.Combine(loadedToolchain1.Directory, "toolchain.xml");
        XmlTools.SaveObject(loadedToolchain1.Toolchain, path1);
      }
      catch (Exception ex)
      {
        if (ex is IOException || ex is UnauthorizedAccessException)
          flag1 = true;
      }
    }
    // Both the reused and the newly edited toolchain end here; on the reuse path flag1 stays false
    // because nothing was written.
    ManagedToolchain managedToolchain = new ManagedToolchain(loadedToolchain1);
    managedToolchain.CreateLinkUnderLocalAppData(flag1);
    return managedToolchain.Key;
  }
}

/// <summary>
/// Identifies a non-GCC compiler by matching the picked file's name against the validity test files
/// of the known toolchain list, and derives the installation root from that file's relative path.
/// </summary>
public class IarKeilToolchainProvider : BasicToolchainProviderBase
{
  public IarKeilToolchainProvider()
    : base(ToolchainProviderIcon.OpenFile, "Locate an IAR/Keil/CXSTM8 compiler installation...")
  {
  }

  public override ToolchainKey Run()
  {
    // Keys are the file names of each known non-GCC toolchain's validity test file, compared
    // case-insensitively; when two toolchains share a file name, the later one in the list wins.
    Dictionary<string, Toolchain> dictionary = new Dictionary<string, Toolchain>(StringComparer.InvariantCultureIgnoreCase);
    using (IEnumerator<object> enumerator = KnownFiles.KnownToolchains.TryLoad().EnsureNotNull().OfType<Toolchain>().GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        Toolchain current = (Toolchain) enumerator.Current;
        if (current.Subtype != ToolchainSubtype.GCC && current.ValidityTestFile != null)
          dictionary[Path.GetFileName(current.ValidityTestFile)] = current;
      }
    }
    // The keys joined by ';' form one pattern list, such as a label followed by a.exe;b.exe, so
    // the dialog offers only the known test files.
    OpenFileDialog openFileDialog = new OpenFileDialog()
    {
      Filter = "Keil/IAR/CXSTM8 binaries|" + string.Join(";", ((IEnumerable<string>) dictionary.Keys).ToArray<string>()),
      Title = "Locate an IAR/Keil/CXSTM8 toolchain"
    };
    bool? nullable = openFileDialog.ShowDialog();
    if (nullable != true)
      throw new OperationCanceledException();
    // Only the file name is matched, so the folder the file sits in is not checked here; an
    // unknown name throws instead of cancelling.
    Toolchain toolchain = dictionary.GetOrDefault<string, Toolchain>(Path.GetFileName(openFileDialog.FileName)) ?? throw new Exception("Could not determine the toolchain type for " + Path.GetFileName(openFileDialog.FileName));
    string directoryName = Path.GetDirectoryName(openFileDialog.FileName);
    int num = 0;
    // ValidityTestFile is relative to the toolchain root, so each separator in it means one more
    // level to climb: for bin/cc.exe picked as D:\tc\bin\cc.exe, the loop runs once and turns
    // D:\tc\bin into D:\tc.
    while (num < toolchain.ValidityTestFile.Count<char>(c => c == '\\' || c == '/'))
    {
      directoryName = Path.GetDirectoryName(directoryName);
      ++num;
    }
    // The version is written to a shallow clone, so the entry from the known list keeps its own
    // GCCVersion field.
    Toolchain shallowClone = toolchain.ShallowClone();
    // The compiler is tested once through a temporary context built on the clone; when the test
    // gives no result or no version, the string "unknown" is stored.
    shallowClone.GCCVersion = EmbeddedProjectSubsystem.RunEmbeddedToolchainTest(new ToolchainContext(null, null, new BuildVariableResolver(), new ManagedToolchain(new LoadedToolchain(new ToolchainSource.Imported(directoryName), shallowClone)), null, null, null, null, null, false), null, null)?.CompilerVersion?.Version ?? "unknown";
    // forceBackup becomes true only when the summary cannot be written for I/O or permission
    // reasons.
    bool forceBackup = false;
    try
    {
      string path = Path.Combine(directoryName, "toolchain.xml");
      XmlTools.SaveObject(shallowClone, path);
    }
    catch (Exception ex)
    {
      if (ex is IOException || ex is UnauthorizedAccessException)
        forceBackup = true;
    }
    ToolchainSource.Imported source = new ToolchainSource.Imported(directoryName);
    LoadedToolchain loadedToolchain = new LoadedToolchain(source, shallowClone);
    ManagedToolchain managedToolchain = new ManagedToolchain(loadedToolchain);
    managedToolchain.CreateLinkUnderLocalAppData(forceBackup);
    return managedToolchain.Key;
  }
}

/// <summary>
/// Opens the package manager filtered to toolchains of the given type and returns an empty key once
/// the window closes, so this entry selects no toolchain itself.
/// </summary>
public class PackageManagerToolchainProvider : BasicToolchainProviderBase
{
  private readonly ToolchainType toolchainType;

  public PackageManagerToolchainProvider(ToolchainType type)
    : base(ToolchainProviderIcon.Download, "Download more toolchains...")
  {
    this.toolchainType = type;
  }

  public override ToolchainKey Run()
  {
    PackageManagerWindow packageManagerWindow = new PackageManagerWindow(null, FixedPackageFilter.Toolchains, this.toolchainType);
    HostHelpers.ShowWindowDialog(packageManagerWindow);
    return new ToolchainKey();
  }
}

/// <summary>
/// Imports a toolchain through an external IToolchainProvider2, locally or on the remote host given
/// in the constructor, and stores the result as a CustomToolchain.
/// </summary>
public class CustomToolchainImporter : BasicToolchainProviderBase
{
  private readonly RemoteHostSettings hostSettings;
  /// <summary>
  /// The importer's Name serves as the file dialog filter and its Id as the dialog title.
  /// </summary>
  public readonly IToolchainProvider2 Importer;
  private ToolchainType toolchainType;

  public CustomToolchainImporter(
    IToolchainProvider2 importer,
    string text,
    ToolchainProviderIcon icon,
    ToolchainType type,
    RemoteHostSettings rss = null)
    : base(icon, text)
  {
    this.hostSettings = rss;
    this.toolchainType = type;
    this.Importer = importer;
  }

  public override ToolchainKey Run() => this.Import(null);

  /// <summary>
  /// A non-null selectedPath skips browsing and is taken as the toolchain directory; null makes the
  /// user pick a file, which the importer maps to a directory. An accepted local summary either
  /// returns at once or becomes the source; otherwise the importer's definition is edited, tested
  /// and saved.
  /// </summary>
  public ToolchainKey Import(string selectedPath)
  {
    ToolchainImportSource progress = new ToolchainImportSource() { Directory = selectedPath };
    // The alias is resolved first; a result that is not valid means the toolchain is local, and
    // flag1 records whether it is remote.
    RemoteHostSettings remoteHostSettings = HostHelpers.AppServices.HostConnectionFactory.ResolveAlias(this.hostSettings, true);
    bool flag1 = RemoteHostSettings.IsValid(remoteHostSettings);
    bool isXmlFile = false;
    if (selectedPath == null)
    {
      string str;
      if (flag1)
      {
        // On a remote host the file is picked through a remote file dialog opened over the target
        // session, and a null result means the user cancelled.
        using (TargetController targetController = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(remoteHostSettings, AccessFlags8.None, null))
          str = HostHelpers.ExecuteAndCache(new MessageHandler(targetController.OpenSession), null, null, remoteHostSettings.HostName, RemoteFileDialog.DialogMode.Open, false);
        if (str == null)
          throw new OperationCanceledException();
      }
      else
      {
        OpenFileDialog openFileDialog = new OpenFileDialog()
        {
          Filter = this.Importer.Name,
          Title = this.Importer.Id
        };
        bool? nullable = openFileDialog.ShowDialog();
        if (nullable != true)
          throw new OperationCanceledException();
        str = openFileDialog.FileName;
      }
      progress = this.Importer.FindToolchain(str);
      selectedPath = progress.Directory;
      // isXmlFile is set only when the file was picked here; with a given selectedPath it stays
      // false, so reusing a summary is always confirmed.
      isXmlFile = str.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase);
    }
    CustomToolchain source = null;
    // Existing summaries are looked for only on the local file system.
    if (!RemoteHostSettings.IsValid(remoteHostSettings))
    {
      try
      {
        string path1 = Path.Combine(selectedPath, "toolchain.xml");
        // An accepted toolchain.xml wins over CustomToolchain.xml and returns at once, without
        // editing or testing; any error here is ignored and the next check runs.
        if (File.Exists(path1))
        {
          Toolchain toolchain = XmlTools.LoadObject<Toolchain>(path1);
          if (isXmlFile || MessageDialogs.AskYesNo("Reuse toolchain summary from {0}?", path1))
          {
            LoadedToolchain loadedToolchain = LoadedToolchain.Load(new ToolchainSource.Other(Path.GetDirectoryName(path1)), null);
            ManagedToolchain managedToolchain = new ManagedToolchain(loadedToolchain);
            managedToolchain.CreateLinkUnderLocalAppData(false);
            return managedToolchain.Key;
          }
        }
      }
      catch
      {
      }
      try
      {
        string path = Path.Combine(selectedPath, "CustomToolchain.xml");
        // A reused CustomToolchain.xml still goes through the registration at the end, but it
        // skips the edit window, the test and the save.
        if (isXmlFile || File.Exists(path))
        {
          CustomToolchain customToolchain = XmlTools.LoadObject<CustomToolchain>(path);
          if (MessageDialogs.AskYesNo("Reuse toolchain summary from {0}?", path))
            source = customToolchain;
        }
      }
      catch
      {
      }
    }
    bool flag3 = false;
    if (source == null)
    {
      // A null definition from the importer ends the import with an exception instead of a cancel.
      ToolchainDefinition toolchainDefinition1 = this.Importer.GetDefinition(progress) ?? throw new Exception("Failed to import the toolchain. Please check VisualKernel Diagnostics Console for more details.");
      source = new CustomToolchain()
      {
        Name = toolchainDefinition1.Name ?? this.Importer.Version,
        Toolchain = toolchainDefinition1,
        Type = this.toolchainType
      };
      // Local toolchains get a key built from their name; remote ones get a key built from the
      // importer's identifier, with trailing '/' removed before MakeSafeName and trailing '-'
      // removed after it.
      source.Toolchain.UniqueID = !flag1 ? HostHelpers.BspManager.ToolchainProviders.CreateUniqueKey(source.Name, remoteHostSettings) : HostHelpers.BspManager.ToolchainProviders.CreateUniqueKey(PathHelper.MakeSafeName(progress.Identifier.TrimEnd('/')).TrimEnd('-'), remoteHostSettings);
      // The user edits a clone, and source.Toolchain is replaced only after OK.
      ToolchainDefinition toolchainDefinition2 = source.Toolchain.Clone();
      CustomToolchainEditWindow toolchainEditWindow = new CustomToolchainEditWindow(toolchainDefinition2, remoteHostSettings, true);
      bool? nullable1 = HostHelpers.ShowWindowDialog(toolchainEditWindow);
      if (nullable1 != true)
        throw new OperationCanceledException();
      source.Toolchain = toolchainDefinition2;
      // The test fills in the compiler and debugger versions and the target on source; failures
      // are logged inside TestToolchain and do not stop the import.
      CustomToolchainImporter.TestToolchain(remoteHostSettings, source, selectedPath);
      if (flag1)
      {
        // Remote toolchains are never written back here, so the flag is set.
        flag3 = true;
      }
      else
      {
        string location = toolchainDefinition2.Location;
        // Location is saved as "." so the stored file refers to its own directory; if the write
        // fails, the original location is restored, because the in-memory definition is still used
        // below.
        toolchainDefinition2.Location = ".";
        try
        {
          string path = Path.Combine(selectedPath, "CustomToolchain.xml");
          XmlTools.SaveObject(source, path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
          flag3 = true;
          toolchainDefinition2.Location = location;
        }
      }
    }
    // The ManagedToolchain ties the definition to selectedPath and the host identity;
    // InitializeStatics runs only after the link has been created.
    ManagedToolchain managedToolchain1 = new ManagedToolchain(source, new ToolchainSource.Imported(selectedPath), HostFormatter.GetIdentity(remoteHostSettings));
    managedToolchain1.CreateLinkUnderLocalAppData(flag3);
    HostHelpers.InitializeStatics();
    return managedToolchain1.Key;
  }

  /// <summary>
  /// Opens the target for rss, probes the compiler and debugger versions through ExecuteSafe under
  /// a progress caption, and copies the versions and the compiler target into c. Any exception is
  /// logged and swallowed, leaving c's earlier values in place.
  /// </summary>
  public static void TestToolchain(
    RemoteHostSettings rss,
    CustomToolchain c,
    string path)
  {
    try
    {
      using (TargetController targetController = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(rss, AccessFlags8.None, null))
      {
        ProbeBase probe = new ProbeBase(targetController, new BuildVariableResolver(), new ManagedToolchain(c, new ToolchainSource.Other(path), HostFormatter.GetIdentity(rss)), new ToolFlags(), true);
        ProbeBase.CompilerFlagsInfo gccAndGdbVersions = HostHelpers.AppServices.ExecuteSafe<ProbeBase.CompilerFlagsInfo>(new IOperationCallback<ProbeBase.CompilerFlagsInfo>(probe.ProbeVersions), "Testing toolchain", 500, ProbeBase.ProgressHandler);
        c.Version.GCC = gccAndGdbVersions.CompilerVersion?.Version;
        c.Version.GDB = gccAndGdbVersions.Debugger?.Version;
        c.Target = gccAndGdbVersions.CompilerVersion?.Target;
      }
    }
    catch (Exception ex)
    {
      Logger.ErrorLog2.LogException(ex, "failed to test toolchain in " + path);
    }
  }
}

/// <summary>
/// Runs the same import flow as CustomToolchainImporter, but split into an ImportToken, so that a
/// caller can load a path first, inspect what was found, and later import and save through the
/// token's container.
/// </summary>
public class MultiStepToolchainImporter : 
  BasicToolchainProviderBase,
  IMultiStepToolchainImporter
{
  private readonly RemoteHostSettings hostSettings;
  public readonly IToolchainProvider2 Importer;
  private ToolchainType toolchainType;

  public string Filter => this.Importer.Name;

  public MultiStepToolchainImporter(
    IToolchainProvider2 importer,
    string text,
    ToolchainProviderIcon icon,
    ToolchainType type,
    RemoteHostSettings rss = null)
    : base(icon, text)
  {
    this.hostSettings = rss;
    this.toolchainType = type;
    this.Importer = importer;
  }

  public override ToolchainKey Run() => this.Import(null);

  /// <summary>
  /// Local or remote browsing works as in CustomToolchainImporter.Import; the rest of the flow is
  /// driven by what the token found when it was constructed.
  /// </summary>
  public ToolchainKey Import(string selectedPath)
  {
    RemoteHostSettings remoteHostSettings = HostHelpers.AppServices.HostConnectionFactory.ResolveAlias(this.hostSettings, true);
    bool flag1 = RemoteHostSettings.IsValid(remoteHostSettings);
    MultiStepToolchainImporter.ImportToken token;
    if (selectedPath == null)
    {
      string path;
      if (flag1)
      {
        using (TargetController targetController = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(remoteHostSettings, AccessFlags8.None, null))
          path = HostHelpers.ExecuteAndCache(new MessageHandler(targetController.OpenSession), null, null, remoteHostSettings.HostName, RemoteFileDialog.DialogMode.Open, false);
        if (path == null)
          throw new OperationCanceledException();
      }
      else
      {
        OpenFileDialog openFileDialog = new OpenFileDialog()
        {
          Filter = this.Filter,
          Title = this.Importer.Id
        };
        bool? nullable = openFileDialog.ShowDialog();
        if (nullable != true)
          throw new OperationCanceledException();
        path = openFileDialog.FileName;
      }
      token = this.CreateToken(path, remoteHostSettings);
    }
    else
      token = new MultiStepToolchainImporter.ImportToken(this, remoteHostSettings, selectedPath, new ToolchainImportSource() { Directory = selectedPath });
    bool forceBackup = false;
    // The importer runs when no summary exists, or when the selection was not an .xml file and the
    // user declines reuse; a picked .xml file with a summary is reused without asking.
    if (token.ExistingDefinitionFile == null || !token.IsXmlFile && !MessageDialogs.AskYesNo("Reuse toolchain summary from {0}?", token.ExistingDefinitionFile))
    {
      token.ImportToolchain();
      // ImportToolchain replaces the token's container with a new custom one, so this cast reads
      // the definition just built.
      CustomToolchain customToolchain = (token.Toolchain as ImportedCustomToolchainContainer)?.MutableToolchain;
      if (customToolchain == null)
        throw new Exception("Failed to compute toolchain definition");
      CustomToolchain source = customToolchain;
      ToolchainDefinition toolchain = source.Toolchain.Clone();
      CustomToolchainEditWindow toolchainEditWindow = new CustomToolchainEditWindow(toolchain, remoteHostSettings, true);
      bool? nullable = HostHelpers.ShowWindowDialog(toolchainEditWindow);
      if (nullable != true)
        throw new OperationCanceledException();
      source.Toolchain = toolchain;
      // forceBackup is true only after a fresh import; saving a reused summary passes false.
      forceBackup = true;
    }
    return token.Toolchain.Save(forceBackup);
  }

  /// <summary>
  /// Behaves like CustomToolchainImporter.TestToolchain: probe failures are logged and leave c
  /// unchanged.
  /// </summary>
  public static void TestToolchain(
    RemoteHostSettings rss,
    CustomToolchain c,
    string path)
  {
    try
    {
      using (TargetController targetController = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(rss, AccessFlags8.None, null))
      {
        ProbeBase probe = new ProbeBase(targetController, new BuildVariableResolver(), new ManagedToolchain(c, new ToolchainSource.Other(path), HostFormatter.GetIdentity(rss)), new ToolFlags(), true);
        ProbeBase.CompilerFlagsInfo gccAndGdbVersions = HostHelpers.AppServices.ExecuteSafe<ProbeBase.CompilerFlagsInfo>(new IOperationCallback<ProbeBase.CompilerFlagsInfo>(probe.ProbeVersions), "Testing toolchain", 500, ProbeBase.ProgressHandler);
        c.Version.GCC = gccAndGdbVersions.CompilerVersion?.Version;
        c.Version.GDB = gccAndGdbVersions.Debugger?.Version;
        c.Target = gccAndGdbVersions.CompilerVersion?.Target;
      }
    }
    catch (Exception ex)
    {
      Logger.ErrorLog2.LogException(ex, "failed to test toolchain in " + path);
    }
  }

  /// <summary>
  /// The importer maps the picked file to a toolchain directory, which the token then searches for
  /// existing summaries.
  /// </summary>
  private MultiStepToolchainImporter.ImportToken CreateToken(string path, RemoteHostSettings rss)
  {
    ToolchainImportSource progress = this.Importer.FindToolchain(path);
    return new MultiStepToolchainImporter.ImportToken(this, rss, path, progress);
  }

  /// <summary>
  /// Builds a token for a path chosen elsewhere, without showing any dialog; the host alias is
  /// resolved the same way as in Import.
  /// </summary>
  public IImportableToolchainToken Load(string path)
  {
    RemoteHostSettings remoteHostSettings = HostHelpers.AppServices.HostConnectionFactory.ResolveAlias(this.hostSettings, true);
    return this.CreateToken(path, remoteHostSettings);
  }

  /// <summary>
  /// Holds one import in progress: the picked path, the importer's location, the summary file found
  /// at construction, and the container that will be saved.
  /// </summary>
  private class ImportToken : IImportableToolchainToken
  {
    private readonly RemoteHostSettings hostSettings;
    private readonly MultiStepToolchainImporter parent;
    public readonly string FilePath;
    public readonly ToolchainImportSource Definition;
    private readonly string existingDefinitionFile;
    private IImportedToolchainContainer toolchain;

    public ImportToken(
      MultiStepToolchainImporter parent,
      RemoteHostSettings rss,
      string selectedPath,
      ToolchainImportSource progress)
    {
      this.hostSettings = rss;
      this.parent = parent;
      this.FilePath = selectedPath;
      this.Definition = progress;
      // Only local directories are searched; for a remote host, Toolchain and
      // ExistingDefinitionFile start null, which makes Import always run the importer.
      if (!RemoteHostSettings.IsValid(rss))
      {
        try
        {
          // toolchain.xml is checked first, and CustomToolchain.xml is considered only when it is
          // missing or failed to load; load errors are swallowed.
          string path = Path.Combine(progress.Directory, "toolchain.xml");
          if (File.Exists(path))
          {
            Toolchain toolchain = XmlTools.LoadObject<Toolchain>(path);
            LoadedToolchain loadedToolchain = LoadedToolchain.Load(new ToolchainSource.Other(Path.GetDirectoryName(path)), null);
            this.Toolchain = new ImportedBSPToolchainContainer(loadedToolchain, false);
            this.existingDefinitionFile = path;
          }
        }
        catch
        {
        }
        if (this.Toolchain == null)
        {
          try
          {
            string path = Path.Combine(progress.Directory, "CustomToolchain.xml");
            if (File.Exists(path))
            {
              CustomToolchain mutableToolchain = XmlTools.LoadObject<CustomToolchain>(path);
              this.Toolchain = new ImportedCustomToolchainContainer(mutableToolchain, this.hostSettings, this.Definition, false);
              this.existingDefinitionFile = path;
            }
          }
          catch
          {
          }
        }
      }
    }

    /// <summary>
    /// The check on the picked path ignores case, so X.XML also counts.
    /// </summary>
    public bool IsXmlFile => this.FilePath.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase);

    public string ExistingDefinitionFile => this.existingDefinitionFile;

    public IImportedToolchainContainer Toolchain
    {
      get => this.toolchain;
      private set => this.toolchain = value;
    }

    /// <summary>
    /// Asks the importer for a definition, wraps it in a CustomToolchain named after the definition
    /// or the importer's version, assigns a unique ID, and replaces any container loaded at
    /// construction.
    /// </summary>
    public void ImportToolchain()
    {
      ToolchainDefinition toolchainDefinition1 = this.parent.Importer.GetDefinition(this.Definition) ?? throw new Exception("Failed to import the toolchain. Please check VisualKernel Diagnostics Console for more details.");
      CustomToolchain candidate = new CustomToolchain()
      {
        Name = toolchainDefinition1.Name ?? this.parent.Importer.Version,
        Toolchain = toolchainDefinition1,
        Type = this.parent.toolchainType
      };
      RemoteHostSettings remoteHostSettings = HostHelpers.AppServices.HostConnectionFactory.ResolveAlias(this.parent.hostSettings, true);
      // Uses the same ID rule as CustomToolchainImporter.Import: by name for local toolchains, by
      // the trimmed identifier for remote ones.
      candidate.Toolchain.UniqueID = !RemoteHostSettings.IsValid(remoteHostSettings) ? HostHelpers.BspManager.ToolchainProviders.CreateUniqueKey(candidate.Name, remoteHostSettings) : HostHelpers.BspManager.ToolchainProviders.CreateUniqueKey(PathHelper.MakeSafeName(this.Definition.Identifier.TrimEnd('/')).TrimEnd('-'), remoteHostSettings);
      // The last argument is true here, while containers loaded from existing files get false.
      this.Toolchain = new ImportedCustomToolchainContainer(candidate, this.hostSettings, this.Definition, true);
    }
  }
}
