using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading;
using VisualGDB.Builder;
using System.Globalization;
using VisualGDBExtensibility;

/// <summary>
/// Static helpers that locate a kernel project's project, solution and settings files and read data
/// out of .vcxproj and .vcproj files. The helpers swallow I/O and XML errors and return null or an
/// empty list instead.
/// </summary>
class ProjectFileHelper
{
    /// <summary>
    /// Splits "&lt;base&gt;-&lt;configuration&gt;.&lt;ext&gt;" at the last dash, so
    /// "MyDriver-Debug.vkrnlsettings" gives "MyDriver" and "Debug", and "a-b-Release.x" gives "a-b"
    /// and "Release". Both outputs stay null when the name has no dash.
    /// </summary>
    static void SplitSettingsFileName(string settingsFilePath, out string baseName, out string configuration)
    {
        baseName = null; configuration = null;
        if (string.IsNullOrEmpty(settingsFilePath))
        {
            return;
        }
        try
        {
            string fileName = Path.GetFileNameWithoutExtension(settingsFilePath);
            // The last dash is used so a base name that itself contains dashes stays whole.
            int separator = fileName.LastIndexOf('-');
            if (separator < 0)
            {
                return;
            }

            baseName = fileName.Substring(0, separator);
            configuration = fileName.Substring(separator + 1);
        }
        catch
        {
        }
    }

    //Finds the related vcxproj/vcproj and the solution that this kernel is a part of.
    public static void FindProjectAndSolution(
        string settingsFilePath,
        out string projectFile, out string solutionFile, out string configuration)
    {
        projectFile = null; solutionFile = null; configuration = null;
        if (string.IsNullOrEmpty(settingsFilePath))
        {
            return;       //The project settings file name has not been recorded. Cannot determine related items
        }

        string baseName;
        ProjectFileHelper.SplitSettingsFileName(settingsFilePath, out baseName, out configuration);
        if (string.IsNullOrEmpty(baseName))
        {
            return;
        }

        try
        {
            string directory = Path.GetDirectoryName(settingsFilePath);
            string[] files = Directory.GetFiles(directory, "*.vc*proj");
            foreach (string file in files)
            {
                // This is a substring match, so a base name of "Drv" also matches
                // "MyDrvTest.vcxproj". The first file in directory order wins.
                if (Path.GetFileName(file).Contains(baseName))
                {
                    projectFile = file;
                    break;
                }
            }

            // The solution is searched one directory above the settings file, not beside it. A
            // settings file at a drive root gives a null parent and lands in the catch, leaving
            // solutionFile null.
            files = Directory.GetFiles(Path.GetDirectoryName(directory), "*.sln");
            if (files.Length > 0)
            {//Pick the first one
                solutionFile = files[0];
            }
        }
        catch
        {
        }
    }

    //Returns the full paths of the given project-relative files that do not exist.
    public static List<string> GetMissingFiles(
        string projectFile, List<string> relativePaths)
    {
        // Null inputs and an empty list give an empty list, never null.
        if (projectFile == null || relativePaths == null || relativePaths.Count == 0)
        {
            return new List<string>();
        }

        List<string> missingFiles = new List<string>();
        try
        {
            string projectDirectory = Path.GetDirectoryName(projectFile);
            foreach (string relativePath in relativePaths)
            {
                // Path.Combine returns relativePath unchanged when it is already rooted, so
                // absolute entries are checked as they are.
                string fullPath = Path.Combine(projectDirectory, relativePath);
                if (!File.Exists(fullPath))
                {
                    missingFiles.Add(fullPath);
                }
            }
        }
        catch
        {
        }

        return missingFiles;
    }

    //Returns the settings file named by the output setting of the project,
    //or the .vkrnlsettings file next to the project as a fallback
    public static string GetSettingsFilePath(
        string projectFile, string configuration, string platform)
    {
        if (string.IsNullOrEmpty(projectFile) || !File.Exists(projectFile))
        {
            return null;       //No file to monitor
        }

        string result = null;
        // The "vcxproj" check must come first, because "vcproj" is not a suffix of "vcxproj" but
        // the reverse order would read the wrong format if the tests were ever loosened. Matching
        // is case-insensitive.
        if (projectFile.EndsWith("vcxproj", true, CultureInfo.InvariantCulture))
        {
            result = ProjectFileHelper.ReadVcxprojOutput(projectFile, configuration, platform);
        }
        else if (projectFile.EndsWith("vcproj", true, CultureInfo.InvariantCulture))
        {
            result = ProjectFileHelper.ReadVcprojOutput(projectFile, configuration, platform);
        }

        //Check the .vkrnlsettings file if the above code didn't return one
        if (result == null || !result.EndsWith(".vkrnlsettings", StringComparison.InvariantCultureIgnoreCase))
        {
            try
            {
                string projectDirectory = Path.GetDirectoryName(projectFile);
                string projectName = Path.GetFileNameWithoutExtension(projectFile);
                // With a null configuration this looks for "<ProjectName>-.vkrnlsettings".
                string settingsFile = projectDirectory + Path.DirectorySeparatorChar + projectName + "-" + configuration + ".vkrnlsettings";
                if (File.Exists(settingsFile))
                {
                    result = settingsFile;
                }
            }
            catch
            {
            }
        }

        return result;
    }

    static string ReadVcxprojOutput(
        string projectFile, string configuration, string platform)
    {
        try
        {
            XmlDocument document = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs or entities referenced by the
            // project file.
            document.XmlResolver = null;
            document.Load(projectFile);
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
            namespaceManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
            XmlNode root = document.DocumentElement;
            // Matches only a PropertyGroup whose Condition text is exactly
            // "'$(Configuration)|$(Platform)'=='Debug|x64'", with no extra spaces. A configuration
            // or platform containing a double quote breaks the XPath and ends up in the catch.
            XmlNode outputNode = root.SelectSingleNode(string.Format("descendant::prj:PropertyGroup[@Condition=\"'$(Configuration)|$(Platform)'=='{0}|{1}'\"]/prj:NMakeOutput", configuration, platform), namespaceManager);
            string output = outputNode != null ? outputNode.InnerText : null;
            // Only these four macros are expanded, and any other $(...) stays literal. For example
            // "$(ProjectDir)bin\$(Configuration)\k.vkrnlsettings" becomes
            // "C:\p\bin\Debug\k.vkrnlsettings" for a project under C:\p.
            if (output?.Contains("$") == true)
            {
                output = output.Replace("$(Configuration)", configuration);
                output = output.Replace("$(Platform)", platform);
                output = output.Replace("$(ProjectName)", Path.GetFileNameWithoutExtension(projectFile));
                output = output.Replace("$(ProjectDir)", Path.GetDirectoryName(projectFile) + "\\");
            }

            return output;
        }
        catch
        {
        }
        return null;
    }

    static string ReadVcprojOutput(
        string projectFile, string configuration, string platform)
    {
        try
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(projectFile);
            XmlNode root = document.DocumentElement;
            // The old .vcproj format has no MSBuild namespace, so plain unprefixed names are used
            // here. Only the first Tool under the matching Configuration is looked at.
            XmlNode toolNode = root.SelectSingleNode(string.Format("descendant::Configuration[@Name='{0}|{1}']/Tool", configuration, platform));
            if (toolNode != null && toolNode.Attributes["Output"] != null)
            {
                string output = toolNode.Attributes["Output"].Value;
                if (output?.Contains("$") == true)
                {
                    output = output.Replace("$(Configuration)", configuration);
                    output = output.Replace("$(Platform)", platform);
                    output = output.Replace("$(ProjectName)", Path.GetFileNameWithoutExtension(projectFile));
                    output = output.Replace("$(ProjectDir)", Path.GetDirectoryName(projectFile) + "\\");
                }

                return output;
            }
        }
        catch
        {
            return null;
        }
        return null;
    }

    //Returns the full paths of the projects referenced by the given project,
    //both via the solution file and via the ProjectReference items of a .vcxproj
    public static List<string> GetProjectReferences(string solutionPath, string projectPath)
    {
        // The dictionary works as a case-insensitive set, so a project reached through both the
        // solution and a ProjectReference is listed once.
        Dictionary<string, bool> references = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        try
        {
            if (string.IsNullOrEmpty(solutionPath) || !File.Exists(solutionPath))
            {
                return new List<string>(references.Keys);
            }

            SolutionFile solution = new SolutionFile(solutionPath);
            string solutionDirectory = Path.GetDirectoryName(solutionPath);
            SolutionFile.ProjectEntry2 project = solution.FindProjectByFullFilePath(projectPath);
            if (project != null)
            {
                foreach (Guid dependency in project.Dependencies)
                {
                    SolutionFile.ProjectEntry2 referencedProject = solution.FindProjectByGUID(dependency);
                    if (referencedProject != null)
                    {
                        // Dependencies are resolved by GUID through the solution and made absolute
                        // relative to the solution directory.
                        references[Path.GetFullPath(Path.Combine(solutionDirectory, referencedProject.PathRelativeToSolutionFile))] = true;
                    }
                }
            }
        }
        catch
        {
        }
        // This runs in its own try block, so a broken solution still lets the .vcxproj references
        // be read, and the reverse also holds.
        try
        {
            if (projectPath != null && Path.GetExtension(projectPath).ToLower() == ".vcxproj")
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(projectPath);
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
                namespaceManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
                foreach (XmlElement reference in document.DocumentElement.SelectNodes("prj:ItemGroup/prj:ProjectReference", namespaceManager))
                {
                    string include = reference.GetAttribute("Include");
                    if (include != null)
                    {
                        // Include paths are relative to the project file, unlike the solution
                        // entries above.
                        references[Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectPath), include))] = true;
                    }
                }
            }
        }
        catch
        {
        }

        return new List<string>(references.Keys);
    }

    //Returns the reader that handles project files based on their type (identified by file extension)
    public static ProjectFileReader CreateProjectReader(
        string projectFile, string configuration, string platform)
    {
        // Throws for a missing file. An existing file with an unrecognised extension throws a
        // plain Exception instead.
        if (string.IsNullOrEmpty(projectFile) || !File.Exists(projectFile))
        {
            throw new ArgumentException("Invalid project file: " + projectFile);
        }
        if (projectFile.EndsWith("vcxproj", true, CultureInfo.InvariantCulture))
        {
            return new ModernProjectReader(projectFile, configuration, platform);
        }
        if (projectFile.EndsWith("vcproj", true, CultureInfo.InvariantCulture))
        {
            return new LegacyProjectReader(projectFile, configuration, platform);
        }
        throw new Exception("Unknown project file extension: " + projectFile);
    }
}

/// <summary>
/// Loads a project file once in the constructor, so a missing or malformed file throws there.
/// Subclasses list its files and per-configuration exclusions.
/// </summary>
abstract class ProjectFileReader
{
    protected readonly XmlDocument document;
    protected readonly XmlNode projectElement;
    protected readonly string configuration;
    protected readonly string platform;
    protected readonly string projectDirectory;
    protected readonly string projectFilePath;
    /// <summary>
    /// Semicolon-separated extension lists without dots. They are public and mutable, so any caller
    /// can change them for every reader.
    /// </summary>
    public static string SourceFileExtensions = "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx";
    public static string HeaderFileExtensions = "h;hpp;hxx;hm;inl;inc;xsd";
    public static string ResourceFileExtensions = "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav";

    protected abstract void CollectFiles(List<string> files, List<string> excludedFiles);

    protected ProjectFileReader(
        string projectFile, string configuration, string platform)
    {
        this.document = new XmlDocument();
        this.document.XmlResolver = null;
        this.document.Load(projectFile);
        projectFilePath = projectFile;
        projectElement = this.document.DocumentElement;
        projectDirectory = Path.GetDirectoryName(projectFile);
        this.configuration = configuration; this.platform = platform;
    }

    //Returns the list of file names from the project.
    //Also fills excludedFromBuild with the files excluded from the build in the selected configuration/platform
    public List<string> GetFiles(out List<string> excludedFromBuild)
    {
        List<string> files = new List<string>();
        excludedFromBuild = new List<string>();

        try
        {
            CollectFiles(files, excludedFromBuild);
        }
        catch
        {
        }
        return files;
    }

    //Returns the first file that is not excluded from the build and either has the given name or, if no name is given,
    //is supported by the makefile updater. If only excluded files match, returns the last of them.
    public string FindMakeFile(string fileName, IMakeFileUpdater makeFileUpdater)
    {
        string excludedMatch = null;

        try
        {
            List<string> excludedFiles;
            List<string> files = GetFiles(out excludedFiles);
            // Exclusion is checked by exact project-relative name, so this relies on CollectFiles
            // adding the same string to both lists.
            Dictionary<string, bool> excludedSet = CollectionUtilities.ToDictionaryByName<bool>(excludedFiles, false, null);
            foreach (string file in files)
            {
                try
                {
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string name = Path.GetFileName(file);
                        if (string.Compare(name, fileName, true) != 0)
                        {
                            continue;     //Only considering fileName
                        }
                    }
                    else if (makeFileUpdater != null && !makeFileUpdater.IsSupportedMakeFile(file))
                    {
                        continue;       //We only want to return the files that can be passed to the makefile updater
                    }

                    if (excludedSet.ContainsKey(file))
                    {
                        // Later excluded matches overwrite earlier ones, which is why the last
                        // excluded match is returned.
                        excludedMatch = System.IO.Path.Combine(projectDirectory, file);       //The file is excluded, remember it, but keep looking
                    }
                    else
                    {
                        return System.IO.Path.Combine(projectDirectory, file);        //If we have found an unexcluded file, stop and return it from this function
                    }
                }
                catch
                {
                }   //Ignore exceptions - they will happen if the project file is badly broken (invalid relative path?)
            }
        }
        catch
        {
        }   //Ignore exceptions - they will happen if the project file is badly broken (invalid relative path?)

        return excludedMatch;
    }
}

/// <summary>
/// Reader for the old .vcproj format, which lists files as File elements with a RelativePath
/// attribute.
/// </summary>
class LegacyProjectReader : ProjectFileReader
{
    public LegacyProjectReader(string projectFile, string configuration, string platform)
        : base(projectFile, configuration, platform)
    {
    }

    protected override void CollectFiles(List<string> files, List<string> excludedFiles)
    {
        XmlNodeList fileNodes = projectElement.SelectNodes("descendant::File");
        foreach (XmlNode fileNode in fileNodes)
        {
            // Exclusions are only evaluated when both configuration and platform are known.
            // Otherwise nothing is reported as excluded.
            if (!string.IsNullOrEmpty(configuration) && !string.IsNullOrEmpty(platform))
            {
                XmlNode configurationNode = fileNode.SelectSingleNode(string.Format("FileConfiguration[@Name='{0}|{1}']", configuration, platform));
                // Only the exact string "true" counts, so "True" is not treated as excluded.
                if (configurationNode != null && configurationNode.Attributes["ExcludedFromBuild"] != null && configurationNode.Attributes["ExcludedFromBuild"].Value == "true")
                {
                    if (fileNode.Attributes["RelativePath"] != null)
                    {
                        excludedFiles.Add(fileNode.Attributes["RelativePath"].Value);
                    }
                }
            }

            // Excluded files are still added here, so the excluded list is always a subset of the
            // file list.
            if (fileNode.Attributes["RelativePath"] != null)
            {
                files.Add(fileNode.Attributes["RelativePath"].Value);
            }
        }
    }
}

/// <summary>
/// Reader for .vcxproj files, covering the project's own items and the ClCompile items of imported
/// shared-items projects.
/// </summary>
class ModernProjectReader : ProjectFileReader
{
    private readonly XmlNamespaceManager namespaceManager;

    public ModernProjectReader(string projectFile, string configuration, string platform)
        : base(projectFile, configuration, platform)
    {
        this.namespaceManager = new XmlNamespaceManager(this.document.NameTable);
        this.namespaceManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
    }

    protected override void CollectFiles(List<string> files, List<string> excludedFiles)
    {
        //(1) Non-shared files
        XmlNodeList itemNodes = projectElement.SelectNodes("prj:ItemGroup[not(@Label='ProjectConfigurations')]/*[@Include]", this.namespaceManager);
        foreach (XmlNode itemNode in itemNodes)
        {
            if (!string.IsNullOrEmpty(configuration) && !string.IsNullOrEmpty(platform))
            {
                XmlNode excludedNode = itemNode.SelectSingleNode(string.Format("prj:ExcludedFromBuild[@Condition=\"'$(Configuration)|$(Platform)'=='{0}|{1}'\"]", configuration, platform), this.namespaceManager);
                if (excludedNode != null && excludedNode.InnerText == "true")
                {
                    if (itemNode.Attributes["Include"] != null)
                    {
                        excludedFiles.Add(itemNode.Attributes["Include"].Value);
                    }
                }
            }

            if (itemNode.Attributes["Include"] != null)
            {
                files.Add(itemNode.Attributes["Include"].Value);
            }
        }

        //(2) Shared files
        foreach (XmlNode importNode in projectElement.SelectNodes("prj:ImportGroup[@Label='Shared']/prj:Import[@Project]", this.namespaceManager))
        {
            string importPath = (importNode as XmlElement)?.GetAttribute("Project");
            if (importPath != null)
            {
                // The import directory is taken after $(ProjectDir) expansion but before
                // combining, so for a relative import it stays relative to the project directory.
                // The shared files therefore come out in the same project-relative form as the
                // rest.
                importPath = importPath.Replace("$(ProjectDir)", projectDirectory + "\\");
                string importDirectory = Path.GetDirectoryName(importPath);
                importPath = System.IO.Path.Combine(projectDirectory, importPath);
                if (File.Exists(importPath))
                {
                    try
                    {
                        XmlDocument importDocument = new XmlDocument();
                        importDocument.XmlResolver = null;
                        importDocument.Load(importPath);
                        // This reuses the MSBuild "prj" prefix, so the shared-items file must use
                        // the same namespace or nothing matches.
                        XmlNodeList compileNodes = importDocument.DocumentElement.SelectNodes("prj:ItemGroup/prj:ClCompile[@Include]", this.namespaceManager);
                        foreach (XmlElement compileNode in compileNodes)
                        {
                            string include = compileNode.GetAttribute("Include");
                            if (include != null)
                            {
                                // Paths are rewritten to the import's directory. Any other macro
                                // in Include stays literal.
                                include = include.Replace("$(MSBuildThisFileDirectory)", importDirectory + "\\");
                                files.Add(include);
                            }
                        }
                    }
                    catch
                    {
                    }   //Ignore exceptions - they will happen if the project file is badly broken (invalid relative path?)
                }
            }
        }
    }
}

/// <summary>
/// Client for a host process that runs builds on this process's behalf. The pipe name is derived
/// from the host's process id.
/// </summary>
class InlineBuildClient
{
    private readonly int hostProcessId;

    public InlineBuildClient(int hostProcessId)
    {
        this.hostProcessId = hostProcessId;
    }

    /// <summary>
    /// A processId of 0 means use the environment variable. When neither gives a nonzero id, this
    /// returns null rather than a client.
    /// </summary>
    public static InlineBuildClient CreateFromEnvironment(int processId = 0)
    {
        if (processId == 0)
        {
            try
            {
                string value = Environment.GetEnvironmentVariable("VISUALGDB_INLINE_BUILD_HOST_PID");
                // On a parse failure TryParse leaves processId at 0, which then yields null.
                int.TryParse(value, out processId);
            }
            catch
            {
            }
        }

        if (processId != 0)
        {
            return new InlineBuildClient(processId);
        }
        return null;
    }

    public bool RunBuild(VisualGDBExtensibility.BuildMode buildMode, BuildRunner2.BuildJob job, IFormattedBuildLogLineSink sink)
    {
        if (sink == null)
        {
            throw new Exception("Build callbacks not provided to inline build client");
        }

        using (NamedPipeClient pipe = NamedPipeClient.Connect("VisualKernel_InlineBuildPipe_" + this.hostProcessId.ToString(), FileAccess.ReadWrite, 1000))
        {
            // 16-byte header: byte 0 is the protocol marker, byte 4 is the request kind (1 here
            // means run build), bytes 8 and 12 are little-endian ints. The other bytes stay zero.
            byte[] header = new byte[1 + 3 + 4 + 4 + 4];
            header[0] = 2;
            header[4] = 1;
            BitConverter.GetBytes((int)buildMode).CopyTo(header, 8);
            BitConverter.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id).CopyTo(header, 12);
            pipe.Write(header, header.Length);
            byte[] jobData = System.Text.Encoding.UTF8.GetBytes(job.Serialize());
            pipe.Write(jobData, jobData.Length);

            // Each read is handled as one whole message, so a message longer than 64 KB would be
            // split and then fail to parse.
            byte[] buffer = new byte[65536];
            while (true)
            {
                int received = pipe.Read(buffer, buffer.Length);
                // Any one-byte message ends the build, and only a value of 128 counts as success.
                if (received == 1)
                {//Final message - success flag
                    return buffer[0] == 128;
                }

                try
                {
                    int offset = 1;
                    if (buffer[0] != 77)
                    {
                        throw new Exception("Invalid message received: " + buffer[0]);
                    }
                    string text = RawBlockReader.ReadString(buffer, ref offset);
                    int messageType = RawBlockReader.ReadInt32(buffer, ref offset);
                    string body = RawBlockReader.ReadString(buffer, ref offset);
                    string file = RawBlockReader.ReadString(buffer, ref offset);
                    // The protocol sends empty strings for absent values, and these are turned
                    // back into nulls for the message.
                    if (body == "") body = null;
                    if (file == "") file = null;
                    int line = RawBlockReader.ReadInt32(buffer, ref offset);
                    int column = RawBlockReader.ReadInt32(buffer, ref offset);
                    sink.OutputBuildMessage(text, text, new ParsedBuildMessage
                    {
                        MessageType = (VisualGDB.Backend.AdvancedBuildLogs.ParsedBuildMessageType)messageType,
                        Body = body,
                        Location = new SourceLocation4(file, line, column)
                    });
                }
                catch (Exception ex)
                {
                    sink.Error("Inline build client Error: " + ex.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Returns null when the host replies 66, meaning the channel is declined, and a forwarder when
    /// it replies 65. Any other one-byte reply throws.
    /// </summary>
    public IBuildCommandRunner OpenAdvancedOutputChannel(BuildLogRequest request)
    {
        byte[] requestData = ObjectSerializer.Serialize(request, ObjectSerializer.SerializerOptions.NullableReferences);

        byte[] header = new byte[1 + 3 + 4 + 4 + 4];
        header[0] = 2;
        header[4] = 2;
        // For request kind 2, bytes 8 to 11 hold the length of the serialized request that
        // follows.
        BitConverter.GetBytes(requestData.Length).CopyTo(header, 8);

        NamedPipeClient pipe = NamedPipeClient.Connect("VisualKernel_InlineBuildPipe_" + this.hostProcessId.ToString(), FileAccess.ReadWrite, 1000);
        try
        {
            pipe.Write(header, header.Length);
            pipe.Write(requestData, requestData.Length);
            // The header buffer is reused to receive the one-byte reply.
            int received = pipe.Read(header, header.Length);
            if (received != 1 || (header[0] != 65 && header[0] != 66))
            {
                throw new Exception("Unexpected reply from the advanced output pipe");
            }

            if (header[0] == 66)
            {
                return null;
            }

            // Exchange moves ownership of the pipe to the forwarder and nulls the local copy, so
            // the finally block only disposes the pipe on the error and decline paths.
            return new AdvancedBuildOutputForwarder(Interlocked.Exchange<NamedPipeClient>(ref pipe, null));
        }
        finally
        {
            pipe?.Dispose();
        }
    }

    /// <summary>
    /// Forwards build-log operations to the host as [int kind][int length][payload] frames. Object
    /// ids let the host match contexts and completions.
    /// </summary>
    private class AdvancedBuildOutputForwarder : IBuildCommandRunner, IDisposable
    {
        private readonly NamedPipeClient pipe;
        private Exception failure;

        private void Send(AdvancedBuildMessageProtocol.MessageKind kind, object body)
        {
            // After one failed write, every later Send throws with the first failure as its inner
            // exception, so a half-written frame is never followed by more data.
            if (this.failure != null)
            {
                throw new Exception("advanced build output forwarder is in an invalid state", this.failure);
            }

            try
            {
                byte[] payload = ObjectSerializer.Serialize(body, ObjectSerializer.SerializerOptions.NullableReferences);
                byte[] header = new byte[4 + 4];         //Command + payload size
                BitConverter.GetBytes((int)kind).CopyTo(header, 0);
                BitConverter.GetBytes(payload.Length).CopyTo(header, 4);
                // The lock keeps a header and its payload together when several threads send at
                // once.
                lock (this.pipe)
                {
                    pipe.Write(header, header.Length);
                    pipe.Write(payload, payload.Length);
                }
            }
            catch (Exception ex)
            {
                failure = ex;
                throw;
            }
        }
        /// <summary>
        /// Ids start above 1 because each is taken with Increment, and 0 is sent to mean "no
        /// handle".
        /// </summary>
        private int lastId = 1;

        public AdvancedBuildOutputForwarder(NamedPipeClient pipe)
        {
            this.pipe = pipe;
        }

        public BuildScopeBase CreateContext(BuildRequest request)
        {
            int id = Interlocked.Increment(ref this.lastId);
            this.Send(AdvancedBuildMessageProtocol.MessageKind.StartLog, new AdvancedBuildMessageProtocol.MessageBodies.IoStreamForwarderCreationParams { ObjectId = id, Request = request });
            return new ForwarderRequestHandle(this, id);
        }

        public IOperationCompletion CreateSink(BuildScopeBase context)
        {
            int id = Interlocked.Increment(ref this.lastId);
            this.Send(AdvancedBuildMessageProtocol.MessageKind.ConnectLog, new AdvancedBuildMessageProtocol.MessageBodies.IoStreamForwarderConnectionParams { InputLogObjectId = id, OutputLogObjectId = (context as ForwarderRequestHandle)?.Id ?? 0 });
            return new ForwarderCompletionHandle(this, id);
        }


        public void Dispose()
        {
            pipe.Dispose();
        }

        public void SetBuildType(VisualGDB.ProjectEngine.VirtualProjectBuildType buildType, bool value)
        {
            this.Send(AdvancedBuildMessageProtocol.MessageKind.Logger_SetCompilerFlag, new AdvancedBuildMessageProtocol.MessageBodies.CompilerFlagForwardingParams { buildType = buildType, value = value });
        }

        public void AddLine(BuildCommand command, IOperationCompletion completion, BuildScopeBase context, ZalmeZa.Commands.CommandLineAction action)
        {
            this.Send(AdvancedBuildMessageProtocol.MessageKind.Logger_CommandExecuted, new AdvancedBuildMessageProtocol.MessageBodies.CommandCompletionParams { command = command, completionHandle = (completion as ForwarderCompletionHandle)?.Id ?? 0, contextHandle = (context as ForwarderRequestHandle)?.Id ?? 0, action = action });
        }

        private class ForwarderRequestHandle : BuildScopeBase, IDisposable
        {
            private AdvancedBuildOutputForwarder forwarder;
            public readonly int Id;
            private IDisposable tag;

            public IDisposable Tag
            {
                get { return this.tag; }
                set { this.tag = value; }
            }

            public ForwarderRequestHandle(AdvancedBuildOutputForwarder forwarder, int id)
            {
                this.forwarder = forwarder;
                this.Id = id;
            }

            /// <summary>
            /// Tag is disposed before the host is told to delete the log. If Send throws, the
            /// exception escapes Dispose.
            /// </summary>
            public void Dispose()
            {
                Tag?.Dispose();
                forwarder.Send(AdvancedBuildMessageProtocol.MessageKind.DeleteLog, new AdvancedBuildMessageProtocol.MessageBodies.IoStreamForwarderDeletionParams { ObjectId = this.Id });
            }

            public override string ToString()
            {
                return string.Format("[{0}]", this.Id);
            }
        }

        private class ForwarderCompletionHandle : IOperationCompletion
        {
            private AdvancedBuildOutputForwarder forwarder;
            public readonly int Id;

            public ForwarderCompletionHandle(AdvancedBuildOutputForwarder forwarder, int id)
            {
                this.forwarder = forwarder;
                this.Id = id;
            }

            public void Cancel()
            {
                forwarder.Send(AdvancedBuildMessageProtocol.MessageKind.Watcher_HandleAbort, new AdvancedBuildMessageProtocol.MessageBodies.IoWatcherHandleDeletionParams { watcherHandle = this.Id });
            }

            public void Complete(ParsedBuildMessage message, int exitCode)
            {
                forwarder.Send(AdvancedBuildMessageProtocol.MessageKind.Watcher_Complete, new AdvancedBuildMessageProtocol.MessageBodies.IoWatcherCompletionParams { watcherHandle = this.Id, message = message, exitCode = exitCode });
            }
        }
    }
}
