/*
 * Declares COM-visible property category pages that differ only in the title they pass to
 * NamedCategoryPageBase, and every one passes null as the second base argument. A new category
 * follows the same shape: a public subclass with a parameterless constructor and its own title.
 */
using System.Runtime.InteropServices;

[ComVisible(true)]
public class ProjectItemsCategoryPage : NamedCategoryPageBase
{
    public ProjectItemsCategoryPage() : base("Project Items", null)
    {

    }
}

[ComVisible(true)]
public class DebugCategoryPage : NamedCategoryPageBase
{
    public DebugCategoryPage() : base("Debug", null) { }
}
[ComVisible(true)]
public class SolutionHeadersCategoryPage : NamedCategoryPageBase
{
    public SolutionHeadersCategoryPage() : base("Headers (Solution Explorer)", null) { }
}

[ComVisible(true)]
public class AdvancedCategoryPage : NamedCategoryPageBase
{
    public AdvancedCategoryPage() : base("Advanced", null) { }
}

[ComVisible(true)]
public class DeploymentCategoryPage : NamedCategoryPageBase
{
    public DeploymentCategoryPage() : base("Deployment", null) { }
}

[ComVisible(true)]
public class ExportedSettingsCategoryPage : NamedCategoryPageBase
{
    public ExportedSettingsCategoryPage() : base("Exported Settings", null) { }
}
