class BspReferenceItem : TargetReferenceNode
{
	/// <summary>
	/// Reset at each MatchesSource, so a reference whose host stops being a BSP or test
	/// configuration loses its framework status.
	/// </summary>
	private bool isFrameworkReference;

	public BspReferenceItem(ProjectBase defaults, ProjectModel.TargetReference reference) : base(defaults, reference)
	{
	}

	public override bool MatchesSource(object source)
	{
		if (!base.MatchesSource(source))
		{
			return false;
		}

		this.isFrameworkReference = false;

		if (this.ReferencedHost is ProjectConfigurations.LoadedConfiguration config)
		{
			this.Metadata = ProjectHost.ImageIndex.Chip;
			if (config.HasBspPath)
			{
				this.ShortName = reference.TargetName + " (Stand-alone)";
			}
			else if (!string.IsNullOrEmpty(config.DisplayName))
			{
				this.ShortName = reference.TargetName + " (" + config.DisplayName + ")";
			}
			this.isFrameworkReference = true;
			this.ItemPath = new FilePath("ref://bsp/" + reference.TargetName);
		}
		else if (this.ReferencedHost is ProjectConfigurations.TestConfiguration test)
		{
			this.Metadata = ProjectHost.ImageIndex.UnitTest;
			// Falls back to the target name when the test configuration has no framework or the
			// framework has no name.
			this.ShortName = test.TestFramework?.Name ?? reference.TargetName;
			this.ItemPath = new FilePath("ref://testfw/" + reference.TargetName);
			this.isFrameworkReference = true;
		}
		return true;
	}
	public override ConfigureResult SortOrder
	{
		get
		{
			if (!this.isFrameworkReference)
			{
				return base.SortOrder;
			}
			return ConfigureResult.c;
		}
	}

	/// <summary>
	/// Throws if reference or reference.To is null.
	/// </summary>
	object ReferencedHost { get { return reference.To.Host; } }

	public override BrowseObjectBase Validate()
	{
		// reference?.To still throws when reference is non-null but To is null.
		if (reference?.To.Host is ProjectConfigurations.LoadedConfiguration)
		{
			return new ItemSet(new BSPBrowseObject(this), Label, "BSP Reference");
		}
		else if (reference?.To.Host is ProjectConfigurations.TestConfiguration)
		{
			return new ItemSet(new TestFWBrowseObject(this), Label, "Test Framework Reference");
		}
		else
		{
			return base.Validate();
		}
	}

	/// <summary>
	/// Both browse objects re-read the referenced host on each property get. Each returns null
	/// while the host is of the other kind.
	/// </summary>
	public class BSPBrowseObject
	{
		private readonly BspReferenceItem _Item;

		private ProjectConfigurations.LoadedConfiguration Extension
		{
			get { return _Item.ReferencedHost as ProjectConfigurations.LoadedConfiguration; }
		}

		public BSPBrowseObject(BspReferenceItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}
		public string Name { get { return Extension?.LoadedBsp?.BSP?.PackageDescription; } }
		public string ID { get { return Extension?.LoadedBsp?.BSP?.PackageID; } }
		public string Version { get { return Extension?.LoadedBsp?.BSP?.PackageVersion; } }
		public string Directory { get { return Extension?.LoadedBsp?.Directory; } }
		public string DeviceName { get { return Extension?.DisplayName; } }
	}

	public class TestFWBrowseObject
	{
		private readonly BspReferenceItem _Item;

		private ProjectConfigurations.TestConfiguration Extension
		{
			get { return _Item.ReferencedHost as ProjectConfigurations.TestConfiguration; }
		}

		public TestFWBrowseObject(BspReferenceItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}
		public string Name { get { return Extension?.TestFramework?.Name; } }
		public string ID { get { return Extension?.TestFramework?.ID; } }
		public string Version { get { return Extension?.TestFramework?.Version; } }
		public string Directory { get { return Extension?.TestName; } }
	}
}
