/*
 * Solution tree node for an ESP-IDF project target. Its label is read from PROJECT_NAME in the
 * Makefile beside the primary makefile, and renaming writes the new name back through
 * EspIdfComponentManager. HierarchyMode decides whether the node expands, is enabled, which
 * command handler it uses and which browse object it shows; that browse object exposes source
 * grouping and header-scan settings that reload or reconfigure the project when changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

partial class EspIdfProjectNode : ProjectItemNode2, IBrowsable
{
	public ComponentTreeNode Target3 => (ComponentTreeNode)Item;

	public bool IsComponentTarget => isComponentTarget;

	/// <summary>
	/// HierarchyMode is stored as isComponentTarget and also sets IsEnabled.
	/// </summary>
	public EspIdfProjectNode(CheckoutPathResolver host, ComponentTreeNode seed, bool HierarchyMode = false) : base(host, seed, true, true)
	{
	    this.pathResolver = host;
	    this.isComponentTarget = HierarchyMode;
	    LoadFromItem(seed);
	    IsEnabled = HierarchyMode;
	    if (this.IsComponentTarget)
	        Context = new ItemCommandTarget(host, seed, default(RegisterId?));
	    else
	        Context = new FileCommandHandler(host, seed, null, RegisterId.Primary);
	}

	public override bool CanExpand => IsComponentTarget;

	/// <summary>
	/// Every exception is swallowed, so a missing or unreadable Makefile, or an empty PROJECT_NAME,
	/// shows Label instead.
	/// </summary>
	public override string CustomLabel
	{
		get
		{
			try
			{
				var primaryMakefile = Target3.GroupData?.Context;
				if (primaryMakefile == null)
					throw new Exception("Failed to locate the primary makefile for the current target");

				var mkPath = Project.GetFilePath(primaryMakefile.FolderPath).DisplayPath + "\\Makefile";
				var mk = new Makefile(mkPath, (string[])null);
				var name = mk.GetVariableValue("PROJECT_NAME", 0, -1);
				if (!string.IsNullOrEmpty(name))
					return name;
			}
			catch
			{

			}

			return Label;
		}
	}

	public override void OnFileRenamed(string newName)
	{
		var primaryMakefile = Target3.GroupData?.Context;
		if (primaryMakefile == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		var mk = Project.GetFilePath(primaryMakefile.FolderPath + "/Makefile");
		// A Simple assignment in Sequential mode: PROJECT_NAME is set to newName as one value, and
		// ShortName is updated to match.
		var package = ((EspIdfComponentManager)Project.Handler).GetMakefileVariable(mk, "PROJECT_NAME", null, Makefile.AssignmentKind.Simple, ExecutionMode.Sequential);
		package.Content = ConfigContent.FromString(newName);
		ShortName = newName;
	}

	protected override BuildRequest3[] GetPrefixItems()
	{
		// WhereNotNull drops ChildGroup when it is null; the two BuildAllConfigurations entries
		// differ only by their flag.
		return MeldeTia.Tools.DataExtensions.WhereNotNull(new BuildRequest3[]
		{
			Target3.ChildGroup,
			new BuildAllConfigurations(Target3, false),
			new BuildAllConfigurations(Target3, true),
		}).ToArray();
	}

	protected override object CreateBrowseObject()
	{
		if (IsComponentTarget)
			return new EspIdfBrowseObject(pathResolver, this);

		return base.CreateBrowseObject();
	}

	protected override void AddProperties(List<TypeBinding> properties)
	{
		base.AddProperties(properties);
	}

	private partial class EspIdfBrowseObject : BrowseObject
	{
		public EspIdfBrowseObject(CheckoutPathResolver a, ProjectItemNode2 b) : base(a, b)
		{
			pathResolver = a;
		}

		/// <summary>
		/// Null when the target has no Toolchain.
		/// </summary>
		public string ProjectPath => ((BuildTargetNode)((EspIdfProjectNode)_Item).Target3)?.Toolchain?.FolderPath;

		/// <summary>
		/// Each setter returns early when the value is unchanged, so the project only reloads on a
		/// real change.
		/// </summary>
		public bool GroupByPaths
		{
			get => _Project.ProjectModeSettings.GroupSourcesByPaths;
			set
			{
				if (_Project.ProjectModeSettings.GroupSourcesByPaths == value)
					return;
				_Project.ProjectModeSettings.GroupSourcesByPaths = value;
				_Project.ForceReload();
			}
		}

		public bool GroupByTypes
		{
			get => _Project.ProjectModeSettings.GroupSourcesByTypes;
			set
			{
				if (_Project.ProjectModeSettings.GroupSourcesByTypes == value)
					return;
				_Project.ProjectModeSettings.GroupSourcesByTypes = value;
				_Project.ForceReload();
			}
		}

		public HeaderScanMode HeaderScan
		{
			get => pathResolver.Settings.HeaderScanMode;
			set
			{

				if (pathResolver.Settings.HeaderScanMode == value)
					return;
				// The header cache is reset before reconfiguring so the new scan mode takes
				// effect.
				pathResolver.Settings.HeaderScanMode = value;
				_Project.ResetHeaderCache();
				_Project.Reconfigure(false, null);
			}
		}
	}
}
