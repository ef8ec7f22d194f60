class SourceFileItem : ReferenceItemBase
{
    private bool _IsReference;

    public SourceFileItem(ProjectBase owner, ProjectModel.TargetReference childIncludesData)
        : base(owner, childIncludesData)
    {
    }

    public override bool Refresh(object aValue)
    {
        if (!base.Refresh(aValue))
            return false;

        // Reset on each refresh, so a node whose configuration is no longer BSP or test returns to
        // the base Kind.
        _IsReference = false;

        var ext = Data;
        if (ext is ProjectConfigurations.LoadedConfiguration ext1)
        {
            c_6 = ProjectHost.ImageIndex.Chip;
            // A stand-alone BSP takes precedence over the j suffix. When neither applies, the
            // label stays as the base class set it.
            if (ext1.k)
                c1 = cem.a + " (Stand-alone)";
            else if (!string.IsNullOrEmpty(ext1.j))
                c1 = cem.a + " (" + ext1.j + ")";
            _IsReference = true;
            v = new FilePath("ref://bsp/" + cem.a);
        }
        else if (ext is ProjectConfigurations.TestConfiguration ext2)
        {
            c_6 = ProjectHost.ImageIndex.UnitTest;
            c1 = ext2.b?.Name ?? cem.a;
            v = new FilePath("ref://testfw/" + cem.a);
            _IsReference = true;
        }
        return true;
    }

    public override NodeKind Kind
    {
        get
        {
            if (!_IsReference)
                return base.Kind;
            return NodeKind.ImageBSPReference;
        }
    }

    /// <summary>
    /// Reads cem.c.h1 directly, with no null checks.
    /// </summary>
    private object Data => cem.c.h1;

    public override PropertyBag GetProperties()
    {
        // A null cem gives null here and the base properties are used. A null c still throws.
        TargetHost h1 = cem?.c.h1;
        PropertyBag properties;
        if (h1 is ProjectConfigurations.LoadedConfiguration)
            properties = new PropertyBag2(new BSPBrowseObject(this), a_4, "BSP Reference");
        else if (h1 is ProjectConfigurations.TestConfiguration)
            properties = new PropertyBag2(new TestFWBrowseObject(this), a_4, "Test Framework Reference");
        else
            properties = base.GetProperties();
        return properties;
    }

    /// <summary>
    /// Every property is null-safe and reads Data on each access, so a type mismatch gives nulls
    /// instead of an exception.
    /// </summary>
    public class BSPBrowseObject
    {
        private readonly SourceFileItem _Item;

        private ProjectConfigurations.LoadedConfiguration Extension
        {
            get { return _Item.Data as ProjectConfigurations.LoadedConfiguration; }
        }

        public BSPBrowseObject(SourceFileItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name
        {
            get { return Extension?.b?.BSP?.PackageDescription; }
        }

        public string ID
        {
            get { return Extension?.b?.BSP?.PackageID; }
        }

        public string Version
        {
            get { return Extension?.b?.BSP?.PackageVersion; }
        }

        public string Directory
        {
            get { return Extension?.b?.Directory; }
        }

        public string DeviceName
        {
            get { return Extension?.j; }
        }
    }

    public class TestFWBrowseObject
    {
        private readonly SourceFileItem _Item;

        private ProjectConfigurations.TestConfiguration Extension
        {
            get { return _Item.Data as ProjectConfigurations.TestConfiguration; }
        }

        public TestFWBrowseObject(SourceFileItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name
        {
            get { return Extension?.b?.Name; }
        }

        public string ID
        {
            get { return Extension?.b?.ID; }
        }

        public string Version
        {
            get { return Extension?.b?.Version; }
        }

        public string Directory
        {
            // The directory comes from the configuration's own a rather than from the framework
            // object b.
            get { return Extension?.a; }
        }
    }
}
