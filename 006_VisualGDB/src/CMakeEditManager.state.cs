using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.Commands;

/// <summary>
/// The state the CMake edit manager and its nested helpers keep: the project it edits, the edit
/// states of the targets being changed (only ever touched from the GUI thread that made the
/// manager), the CMake files opened for editing and the target rule set in use.
/// </summary>
internal partial class CMakeEditManager
{
	/// <summary>The name of the file that defines the targets of a CMake directory.</summary>
	public const string CMakeListsFileName = "CMakeLists.txt";

	/// <summary>The command that sets per-file properties such as HEADER_FILE_ONLY.</summary>
	const string SourcePropertiesCommand = "set_source_files_properties";

	/// <summary>Stands for the target name in the templates of new targets and their files.</summary>
	public const string TargetNamePlaceholder = "$$TARGETNAME$$";

	/// <summary>The icon a reference shows in the reference editor.</summary>
	public enum ProjectReferenceIcon
	{
		Default,
		TestFramework,
		BSP,
		StandAloneFramework,
	}

	readonly ProjectBase config;
	readonly Thread _GUIThread;
	readonly EditableFileCache<ParseContext2, ArgumentSource, QueryDefinition> _StatementCache;
	readonly Dictionary<string, EditableTarget> _TargetsWithEditLock = new Dictionary<string, EditableTarget>();
	bool _IsRefreshing;
	PendingRename _PendingRename;
	PropertyRuleSet _RuleSet;
	string _LastCustomTargetDefinitionDirectory;

	/// <summary>
	/// Makes the edit manager of <paramref name="project"/>. It must be made (and later used) on
	/// the GUI thread.
	/// </summary>
	public CMakeEditManager(ProjectBase project)
		: base(project.PropertyEditorTypes)
	{
		config = project;
		_GUIThread = Thread.CurrentThread;
		_StatementCache = new EditableFileCache<ParseContext2, ArgumentSource, QueryDefinition>(project, LoadCMakeList);
	}

	public partial class TargetEditSettings
	{
		/// <summary>Files added to the target that the loaded model does not list yet.</summary>
		public List<string> AddedSources;
		/// <summary>Pending renames, deletions and exclusions, by the file's path relative to the target.</summary>
		public Dictionary<string, TargetEditState> FileStates;
		public HashSet<string> RemovedSources;
		public HashSet<string> RemovedReferences;
		public Dictionary<string, ProjectModel.TargetReference> AddedReferences;
		/// <summary>Folder changes shown until the project is loaded again.</summary>
		public ProjectModel.BacktraceGroup FolderChanges;
		/// <summary>Set once the target is queued for deletion; the tree hides it and further edits are refused.</summary>
		public bool IsDeleted;
		/// <summary>The same flag as IsDeleted, under the name the tree nodes read.</summary>
		public bool IsRemoved
		{
			get => IsDeleted;
			set => IsDeleted = value;
		}
	}

	protected partial class EditableTarget
	{
		public readonly ProjectModel.BuildTarget Target;
		/// <summary>The directory the target is defined in.</summary>
		public readonly string DefinitionPath;
		public readonly RemoteHostSettings HostSettings;
		/// <summary>The name the target had before an unsaved rename; null when it was not renamed.</summary>
		public string OriginalName;
		public PropertyRuleSet.RuleEntry RuleEntry;
		public ConfigReader Properties;
		public BacktraceContext Context;
		public StatementBuilder<ArgumentSource, QueryDefinition> Statements;
	}

	public partial class CMakeStatementEditor
	{
		CMakeNode.CommandNode _Statement;
		readonly TextRange _Range;
		readonly ConfigEditorOptions _Options;
		CMakeNode.FormatOptions _Style;
		bool _Deleted;
	}

	private partial class SourceFileResolver
	{
		readonly HashSet<string> _KnownFiles;
		readonly Dictionary<string, string> _DirectoryMap;
		readonly ILookup<string, string> _FilesByName;
		readonly ProjectModel.BuildTarget _Target;
	}

	private partial class TemplateExpander
	{
		readonly string _TargetName;
		readonly string _TargetSources;
	}

	public partial class EditableTargetReference
	{
		bool _IsSelected;

		public ReferenceSource Source;
		public string Name;
		public bool WasSelectedInitially;
		/// <summary>The referenced target, or a TextHolder with the text to add for a reference that is no target.</summary>
		public object Tag;
		/// <summary>The CMake type of the referenced target (EXECUTABLE, STATIC_LIBRARY...).</summary>
		public string TargetType;
		public string PathHint;
		public ProjectReferenceIcon Icon;
		public bool IsEditable;
		/// <summary>
		/// The reference is written in a form of its own (e.g. find_bsp or find_test_framework), not
		/// as a name in the reference list.
		/// </summary>
		public bool UsesSpecialSyntax;
		/// <summary>The reference list and the entry in it that this reference comes from.</summary>
		public ArgumentModel.ICommandSet Property;
		public ArgumentModel.INamed Token;
	}

	public partial class ReferenceRenamer
	{
		public ProjectModel.BuildTarget OldTarget;
		public ProjectModel.BuildTarget NewTarget;
	}
}
