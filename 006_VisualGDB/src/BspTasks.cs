/*
 * Turns build output into a graph of compile commands and the link steps that consume them, and
 * wraps graph nodes as browsable targets. ParseLog first records each compile command by the
 * object file it writes. A later link line then picks up the commands whose outputs it names, and
 * the commands left unclaimed stay in Commands. FileOverrides can rename or drop a node's inputs,
 * and GetInputs and RemapOutputs apply those changes. The file also gathers source paths from
 * make-style .d files and turns an esptool command line into flash settings and key/value system
 * variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

/// <summary>
/// Presents one graph node as a target whose command list and cross-target dependencies are worked
/// out once, in the constructor.
/// </summary>
internal class BuildTargetNode : INamedResource, IItemExpandable, BuildRequest3
{
    public readonly BuildGraph.BuildNode Target;
    private Images.ImageIndex imageIndex;
    private string targetName;
    public readonly TargetGroup RelatedTargetGroup;
    public readonly BuildGraph.BuildCommand[] Commands;
    public readonly ChildItemNode[] Dependencies;
    public readonly HashSet<ChildItemNode> OutputFiles;

    public string Title
    {
        get { return Target.Title; }
    }

    public Images.ImageIndex Icon
    {
        get { return imageIndex; }
        protected set { imageIndex = value; }
    }

    public string UniqueID
    {
        get { return Title; }
    }

    public DebugContext Toolchain
    {
        get { return Target?.Graph?.Toolchain; }
    }

    public string DisplayName
    {
        get { return targetName; }
        protected set { targetName = value; }
    }

    /// <summary>
    /// Both arguments must be non-null or ArgumentNullException is thrown; a target whose Graph is
    /// null still builds, with only its own inputs and no dependencies.
    /// </summary>
    public BuildTargetNode(TargetGroup relatedTargetGroup, BuildGraph.BuildNode target)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
        RelatedTargetGroup = relatedTargetGroup ?? throw new ArgumentNullException(nameof(relatedTargetGroup));

        // Every node of the graph, including the target itself if the graph lists it, counts as a
        // predecessor here.
        var predecessors = (target.Graph?.Nodes).EnsureNotNull().WhereNotNullArray();

        var repOpts = BuildGraph.BuildPhase.Primary;
        var inputObjects = target.GetInputs(repOpts).EnsureNotNull();
        var predecessorObjects = predecessors.SelectMany(p => p.GetInputs(repOpts).EnsureNotNull());

        // Holds the rules behind the target's inputs and behind every graph node's inputs, after
        // overrides are applied; a shared rule can appear more than once.
        Commands = inputObjects.Concat(predecessorObjects).Select(io => io.Rule).ToArray();

        var memberOutputs = Commands.Select(f => f.Input);
        var nonPredecessorInputs = target.Graph?.Outputs ?? new ChildItemNode[0];

        // Graph outputs are remapped once through the target's overrides and once more through
        // each node's overrides, so a file renamed or dropped by any of them is seen in that form.
        var allTargetInputs = target.RemapOutputs(nonPredecessorInputs).Concat(predecessors.SelectMany(p => p.RemapOutputs(p.Graph?.Outputs ?? new ChildItemNode[0]))); //This is a list of all inputs

        // Except also removes duplicates, so each dependency appears once even if several nodes
        // produce it.
        var otherTargetOutputs = allTargetInputs.ToArray().Except(memberOutputs.EnsureNotNull()); //The difference between all target inputs and inputs that are files themselves are the inputs that come from other targets
        Dependencies = otherTargetOutputs.ToArray();

        // The node found for the default option is preferred; if there is none, the target's own
        // override file set is used, and it is null when the target has no overrides.
        var finalTarget = target.Graph?.FindNode(BuildGraph.GraphOptions.Default) ?? target;
        OutputFiles = finalTarget?.Overrides?.FileSet;
    }
}





internal static class DependencyFileLoader
{
    /// <summary>
    /// Scans libDir and its subfolders for *.d files and records every file they list in the
    /// database. The two out sets use case-insensitive comparison, so paths that differ only in
    /// letter case count as one.
    /// </summary>
    public static void LoadDependencyFiles(this FileDependencyDatabase settings, string libDir, ProjectContext4 e, out HashSet<string> dirsToInclude,
        out HashSet<string> filesToInclude, bool reallyInclude = false)
    {
        dirsToInclude = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        filesToInclude = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        var bspRootDir = e.ProjectDirectory;

        foreach (var depFile in Directory.GetFiles(libDir, "*.d", SearchOption.AllDirectories))
        {
            foreach (var gdbSourcePath in ResponseFile2.ReadTokens(depFile))
            {
                if (gdbSourcePath.EndsWith(":")) //Target node
                    continue;
                // Paths in the .d file are in the build environment's form and are mapped to local
                // paths first; a result that is still relative is taken as relative to the project
                // directory.
                var sourcePath = e.DirectoryMapping.GDBSourcePathToLocalSourcePath(gdbSourcePath, e.CommandTransformer, false, false);
                if (!Path.IsPathRooted(sourcePath))
                    sourcePath = Path.Combine(bspRootDir, sourcePath);
                settings.AddFileRecord(sourcePath, false, null);
                dirsToInclude.Add(Path.GetDirectoryName(sourcePath));
                filesToInclude.Add(sourcePath);
            }
        }

        // Folders are added as source directories only after every .d file has been read, and only
        // when reallyInclude is set; otherwise they are only returned to the caller.
        if (reallyInclude)
            foreach (var dir in dirsToInclude)
                settings.AddSourceDirectory(dir);
    }
}



internal partial class BuildGraph
{
    /// <summary>
    /// Node keys are shared, and each node gets its own Inputs list. Those inputs still point at
    /// the original BuildCommand objects, not at the copies placed in Commands.
    /// </summary>
    public BuildGraph Clone()
    {
        return new BuildGraph()
        {
            Nodes =
                Nodes.Select(kv => new KeyValuePair<ChildItemNode, BuildNode>(kv.Key, kv.Value.Clone()))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
            Commands = new List<BuildCommand>(Commands.Select(s => s.Clone()))
        };
    }


    public static BuildGraph ParseLog(IEnumerable<string> ninjaBuildOutputs, DebugContext proj,
        Func<string, string> resolveResponseFile = null)
    {
        var dto = new BuildGraph();

        // Picks out compiler commands by their dependency-file option; group 1 is everything after
        // the dependency file name up to the closing quote and semicolon.
        var overrideCmdLines = new Regex("-Wp,-MM?D,[^ ]+ (.*?)';"); //';' is the end of cmd shell args.
        // Picks out linker commands whose tool name is ld, bare or with a prefix ending in a dash;
        // group 2 holds the linker arguments.
        var linkerCmdLines = new Regex("'[ ]+(|[^ ]+-)ld (.*?)';");
        
        // If two compile commands write the same output, the later one replaces the earlier in the
        // map, but both stay in the set.
        var outputToSubtracter = new Dictionary<ChildItemNode, BuildCommand>();
        var subtracters = new HashSet<BuildCommand>();

        foreach (var line in ninjaBuildOutputs)
        {
            var m1 = overrideCmdLines.Match(line);
            if (m1.Success)
            {
                var parts = SizeFormatter.SplitCommandLine(m1.Groups[1].Value).Select(s => ResponseFile.UnquoteArgument(s)).ToList();
                var outputIndex = -1;
                ChildItemNode outputPath = null, inputPath = null;
                
                // The argument after -o is the output, and the first non-option argument after it
                // is the input; arguments before -o are never taken as the input.
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i] == "-o" && i < parts.Count - 1)
                    {
                        outputIndex = i;
                        outputPath = proj.GetChild(parts[++i]);
                    }
                    else if (outputPath != null && inputPath == null && !parts[i].StartsWith("-"))
                        inputPath = proj.GetChild(parts[i]);
                    // A pipe or redirection ends the command, so anything after it is not scanned.
                    if (parts[i] == "|" || parts[i] == ">")
                        break;
                }
                // Cuts the list from -o onward, so only the options before it are kept. For
                // example, [-c, -O2, -o, foo.o, foo.c] has -o at index 2 and becomes [-c, -O2]; an
                // -o at index 0 is not cut.
                if (outputIndex > 0)
                    parts.RemoveRange(outputIndex, parts.Count - outputIndex);

                var sub = new BuildCommand(inputPath, outputPath, parts);

                if (sub.Input?.RelativePath == "assembler")
                    continue; 

                if (sub.Input != null && sub.Output != null)
                {
                    // A temporary-prefixed output such as .tmp_foo.o is stored as foo.o, so link
                    // lines naming foo.o can find it.
                    if(sub.Output.FileName.StartsWith(".tmp_"))
                        sub.Output = sub.Output.WithFileName(sub.Output.FileName.Substring(5));
                    outputToSubtracter[sub.Output] = sub;
                    subtracters.Add(sub);
                }
            }
            else
            {
                m1 = linkerCmdLines.Match(line);
                if (m1.Success)
                {
                    var parts = new List<string>();
                    // Each @name argument is replaced by the arguments in the resolved file, with
                    // line breaks treated as spaces; all other arguments are kept as they are.
                    foreach (var _ in SizeFormatter.SplitCommandLine(m1.Groups[2].Value).Select(s => ResponseFile.UnquoteArgument(s)))
                        if (_.StartsWith("@"))
                        {
                            var resolved = resolveResponseFile?.Invoke(_.Substring(1));
                            if (resolved != null)
                                parts.AddRange(
                                    SizeFormatter.SplitCommandLine(resolved.Replace('\r', ' ')
                                        .Replace('\n', ' '))
                                        .Select(s => ResponseFile.UnquoteArgument(s)));
                        }
                        else
                            parts.Add(_);

                    // Arguments keeps the full expanded linker command line, including -o and the
                    // input names.
                    var target = new BuildNode() { Arguments = parts.ToArray() };
                    for (int i = 0; i < parts.Count; i++)
                        if (parts[i] == "-o" && i < parts.Count - 1)
                            target.Output = proj.GetChild(parts[++i]);
                        else if (!parts[i].StartsWith("-"))
                        {
                            var j = new BuildInput() { Input = proj.GetChild(parts[i]) };
                            // Non-option arguments that no earlier compile command produced, such
                            // as option values, are skipped.
                            if (outputToSubtracter.TryGetValue(j.Input, out j.Rule))
                                target.Inputs.Add(j);
                        }

                    // Keeps only link steps that have an output, at least one known input and an
                    // output not ending in built-in.o. A later link to the same output replaces
                    // the earlier node.
                    if (target.Output != null && !target.Output.FullPath.EndsWith("built-in.o") && target.Inputs.Count > 0)
                    {
                        dto.Nodes[target.Output] = target;
                        foreach (var _ in target.Inputs)
                            if (_.Rule != null)
                                subtracters.Remove(_.Rule);
                    }
                }
            }
        }

        
        // Only compile commands that no kept link step consumed end up in Commands.
        dto.Commands.AddRange(subtracters);
        return dto;
    }

    public Dictionary<ChildItemNode, BuildNode> Nodes = new Dictionary<ChildItemNode, BuildNode>();
    public List<BuildCommand> Commands = new List<BuildCommand>();
    

    public class BuildCommand
    {
        public ChildItemNode Output;
        public ChildItemNode Input;

        public BuildCommand()
        {
        }

        public BuildCommand(ChildItemNode input, ChildItemNode output, IEnumerable<CommandArgumentSet> argumentSets)
        {
            Input = input;
            Output = output;
            m_Arguments = argumentSets != null ? argumentSets.ToArray() : null;
        }

        public BuildCommand(ChildItemNode input, ChildItemNode output, IEnumerable<string> arguments)
        {
            Input = input;
            Output = output;
            // This form always makes exactly one argument set, so HasArguments is true even when
            // arguments is null.
            m_Arguments = new[] { new CommandArgumentSet(arguments != null ? arguments.ToArray() : null) };
        }

        CommandArgumentSet[] m_Arguments;
        /// <summary>
        /// Gives an empty sequence when no argument sets were given; HasArguments tells this apart
        /// from a present but empty set.
        /// </summary>
        public IEnumerable<CommandArgumentSet> ArgumentSets => m_Arguments.EnsureNotNull();
        public bool HasArguments => m_Arguments != null;

        public override string ToString()
        {
            return Input?.ToString();
        }

        /// <summary>
        /// The argument sets are copied one by one, while Input and Output still refer to the same
        /// ChildItemNode objects.
        /// </summary>
        public BuildCommand Clone()
        {
            var clone = new BuildCommand() { Output = Output, Input = Input };
            if (m_Arguments != null)
            {
                clone.m_Arguments = new CommandArgumentSet[m_Arguments.Length];
                for (int i = 0; i < m_Arguments.Length; i++)
                    clone.m_Arguments[i] = m_Arguments[i].Clone();
            }

            
            return clone;
        }
    }

    public class CommandArgumentSet
    {
        readonly string[] m_Arguments;
        public readonly bool Quoted;

        public IEnumerable<string> Items => m_Arguments;

        public CommandArgumentSet(string[] arguments, bool quoted = false)
        {
            m_Arguments = arguments;
            Quoted = quoted;
        }

        public CommandArgumentSet Clone()
        {
            // The copy shares the same string array, so only the wrapper object is new.
            return new CommandArgumentSet(m_Arguments, Quoted);
        }
    }
    
    
    

    /// <summary>
    /// Pairs an input file with the compile command that produces it.
    /// </summary>
    public struct BuildInput
    {
        public ChildItemNode Input;
        public BuildCommand Rule;

        /// <summary>
        /// Takes the input from the rule, so rule must be non-null.
        /// </summary>
        public BuildInput(BuildCommand rule)
        {
            Rule = rule;
            Input = rule.Input;
        }

        /// <summary>
        /// The rule is deep-copied, so changing the copy's Rule.Input, as GetInputs does, leaves
        /// the original command as it was.
        /// </summary>
        public BuildInput Clone()
        {
            var clone = (BuildInput)MemberwiseClone();
            clone.Rule = Rule?.Clone();
            return clone;
        }

        public override string ToString()
        {
            return Rule?.Input?.FullPath ?? "???";
        }
    }

    public interface IBuildGraph
    {
        BuildNode[] Nodes { get; }
        ChildItemNode[] Outputs { get; }
        BuildNode FindNode(GraphOptions a);
        DebugContext Toolchain { get; }
    }

    /// <summary>
    /// Per-node changes to inputs: Files adds extra source files, and ByPath maps a full path to a
    /// replacement, where a null Target drops that file.
    /// </summary>
    public class FileOverrides
    {
        public List<ChildItemNode> Files = new List<ChildItemNode>();
        public HashSet<ChildItemNode> FileSet = new HashSet<ChildItemNode>();
        public Dictionary<string, Replacement> ByPath = new Dictionary<string, Replacement>();

        public bool IsDirty;
        // Set when the node is hidden from the lists that show it (the component explorer skips it).
        public bool IsHidden;
        public ConfigReader Tool;

        FileOverridesCache m_Cache;
        public FileOverridesCache Cache
        {
            get { return m_Cache; }
            private set { m_Cache = value; }
        }

        /// <summary>
        /// Returns the current cache if it is already of the requested type; otherwise it replaces
        /// any cache of another type with a new instance.
        /// </summary>
        public _Ty GetOrCreate<_Ty>() where _Ty : FileOverridesCache, new()
        {
            var old = Cache;
            if (old is _Ty)
                return (_Ty)old;
            return (_Ty)(Cache = new _Ty());
        }

        public class Replacement
        {
            public ChildItemNode Target;
        }

        /// <summary>
        /// Adding a file cancels any replacement or removal recorded for its path; files already in
        /// Files are not added twice.
        /// </summary>
        public void AddFiles(IEnumerable<ChildItemNode> files)
        {
            foreach (var _ in files)
            {
                ByPath.Remove(_.FullPath);
                if (!Files.Contains(_))
                    Files.Add(_);
            }
        }
    }

    public enum BuildPhase
    {
        None,
        Primary,
        Secondary
    }

    public enum GraphOptions
    {
        Default
    }
    

    public class BuildNode : INamedResource, IItemExpandable, BuildRequest3 //A node in the set of resolved targets
    {
        public bool IsVisited;
        public ChildItemNode Output;
        public string[] Arguments; //Original command line
        public IBuildGraph Graph;
        public FileOverrides Overrides;

        public List<BuildInput> Inputs = new List<BuildInput>();
        /// <summary>
        /// With no overrides, returns the live Inputs list. Otherwise it builds a new list of the
        /// node's inputs plus the extra files, each changed by ByPath.
        /// </summary>
        public IEnumerable<BuildInput> GetInputs(BuildPhase repOpts)
        {
            if (Overrides == null)
                return Inputs;
            
            var rv = new List<BuildInput>();
            // Extra files reuse the argument sets of the first input's rule. If the node has no
            // inputs this is null, and the added commands then have no arguments.
            var jConcat = Inputs.FirstOrDefault().Rule?.ArgumentSets;
            
            foreach (var _ in Inputs.Concat(Overrides.Files.Select(file => new BuildInput(new BuildCommand(file, null, jConcat)))))
            {
                FileOverrides.Replacement node;
                // A path found with a Target is swapped for that file, a path found without a
                // Target is dropped, and a path not found is kept as it is.
                if (Overrides.ByPath.TryGetValue(_.Rule.Input.FullPath, out node))
                {
                    if(node.Target != null)
                    {
                        var j = _.Clone();
                        j.Rule.Input = node.Target;
                        rv.Add(j);
                    }
                }
                else
                    rv.Add(_);
            }

            return rv;
        }

        /// <summary>
        /// Applies the same ByPath rules as GetInputs to a plain list of files. With no overrides,
        /// or a null list, the same array is returned.
        /// </summary>
        public ChildItemNode[] RemapOutputs(ChildItemNode[] jInputs)
        {
            if (Overrides == null || jInputs == null)
                return jInputs;
            
            var rv = new List<ChildItemNode>();
            foreach (var _ in jInputs)
            {
                FileOverrides.Replacement node;
                if (Overrides.ByPath.TryGetValue(_.FullPath, out node))
                {
                    if (node.Target != null)
                        rv.Add(node.Target);
                }
                else
                    rv.Add(_);
            }

            return rv.ToArray();
        }

        public string Title
        {
            get { return Output?.FullPath; }
        }

        public string UniqueID
        {
            get { return Title; }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1} inputs)", Output, Inputs.Count);
        }

        /// <summary>
        /// Arguments, Overrides, Graph and the BuildCommand objects in Inputs stay shared; only the
        /// Inputs list itself is new.
        /// </summary>
        public BuildNode Clone()
        {
            var clone = (BuildNode)MemberwiseClone();
            clone.Inputs = new List<BuildInput>(Inputs);
            return clone;
        }
    }
}

internal class TargetGroup
{
    public string[] Labels;
    public DebugContext Toolchain;
    public BuildGraph BuildGraph;
    public BuildGraph.BuildNode RootNode;
    public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain ManagedTool;
    public ChildItemNode OutputFile;

    /// <summary>
    /// Returns the project's display path for the node's full path.
    /// </summary>
    public string ResolveProperty(ChildItemNode node, bool option, ConfiguredProject project)
    {

        return project.GetFilePath(node.FullPath).DisplayPath;
    }
}


internal class EsptoolCommand
{
    public string CommandLine;
    public string ScriptPath;
    public string FlashMode;
    public string FlashFrequency;
    public string FlashSize;

    /// <summary>
    /// Walks the tokens from left to right. A --name token takes the next token as its value, and a
    /// 0x token takes the next token as a file. For example, "--flash_mode dio 0x1000 boot.bin"
    /// sets FlashMode to dio and adds one binary named boot.bin at the address parsed from 0x1000.
    /// </summary>
    public static EsptoolCommand Parse(string commandLine, string scriptPath)
    {
        var args = new TokenReader(SizeFormatter.SplitCommandLine(commandLine).ToList());
        var rv = new EsptoolCommand() { CommandLine = commandLine, ScriptPath = scriptPath };

        while (true)
        {
            var entry = args.NextToken();
            if (entry == null)
                break;
            // Every -- option uses up one following token, even options that are not recognized.
            // Parsing stops if that value is missing.
            if (entry.StartsWith("--"))
            {
                var parm = args.NextToken();
                if (parm == null)
                    break;
                switch (entry)
                {
                    case "--flash_mode":
                        rv.FlashMode = parm;
                        break;
                    case "--flash_freq":
                        rv.FlashFrequency = parm;
                        break;
                    case "--flash_size":
                        rv.FlashSize = parm;
                        break;
                    default:
                        break;
                }
            }
            else if (entry.StartsWith("0x"))
            {
                // A 0x token that does not parse is skipped on its own. One that parses but has no
                // file after it ends parsing.
                ulong address;
                if (SizeFormatter.TryParse(entry, out address))
                {
                    var file = args.NextToken();
                    if (file == null)
                        break;
                    rv.Binaries.Add(new NamedValue() { Value = address, Name = file });
                }
            }
        }

        return rv;
    }

    class TokenReader
    {
        List<string> dto;
        int m_Position;

        public TokenReader(List<string> tokens)
        {
            dto = tokens;
        }

        /// <summary>
        /// Returns null at the end of the list, which ends the loop in Parse; a double quote at
        /// either end of a token is removed.
        /// </summary>
        public string NextToken()
        {
            if (m_Position >= dto.Count)
                return null;
            return dto[m_Position++]?.Trim('"');
        }
    }

    /// <summary>
    /// Filled with one entry for each address and file pair found by Parse.
    /// </summary>
    public List<NamedValue> Binaries = new List<NamedValue>();

    public BSPEngine.SysVarEntry[] GetSysVars(ProjectContext4 p, ESPIDFEnvironment a, bool c = true)
    {
        // The script path and the original arguments are run as one bash command built by the
        // environment.
        var cmd = a.CreateBashCommand(ScriptPath + " " + CommandLine);
        return BuildSysVars(p, cmd, c);
    }

    /// <summary>
    /// Puts the bash command, the flash settings and the binaries into one flat key/value list.
    /// Settings that Parse did not find have null values.
    /// </summary>
    public BSPEngine.SysVarEntry[] BuildSysVars(ProjectContext4 p, ZalmeZa.Commands.CommandLineAction b, bool c = true)
    {
        Dictionary<string, string> parms = new Dictionary<string, string>()
        {
            {"com.dravidor.esp32.esptool.bash", b.Command},
            {"com.dravidor.esp32.esptool.bash_args", b.Arguments},
            {"com.dravidor.esp32.esptool.bash_workdir", b.WorkingDirectory},
            {"com.dravidor.esp32.esptool.bash_env", b.Environment?.ToString()},
            {"com.dravidor.esp32.esptool.flash_freq", FlashFrequency},
            {"com.dravidor.esp32.esptool.flash_mode", FlashMode},
            {"com.dravidor.esp32.esptool.flash_size", FlashSize}
        };

        // The local script path is added only when c is true.
        if (c)
            parms["com.dravidor.esp32.esptool.script"] =
                p.DirectoryMapping.GDBSourcePathToLocalSourcePath(ScriptPath, p.CommandTransformer, false, false);

        // Binaries are stored as a count plus indexed keys; addresses are written in decimal, and
        // paths are mapped to local form.
        if (Binaries != null)
        {
            parms["com.dravidor.esp32.esptool.binaries.count"] = Binaries.Count.ToString();
            for (int i = 0; i < Binaries.Count; i++)
            {
                parms[string.Format("com.dravidor.esp32.esptool.binaries[{0}].address", i)] = Binaries[i].Value.ToString();
                parms[string.Format("com.dravidor.esp32.esptool.binaries[{0}].path", i)] =
                    p.DirectoryMapping.GDBSourcePathToLocalSourcePath(Binaries[i].Name, p.CommandTransformer, false, false);
            }
        }

        return parms.Select(kv => new BSPEngine.SysVarEntry() { Key = kv.Key, Value = kv.Value }).ToArray();
    }
}
