/*
 * Menu command classes that tie Visual Studio command IDs to handlers while tracking visibility.
 * ExecutableMenuCommand combines two flags into either Enabled or Visible and routes invocation to
 * an overridable Execute that raises Executed. PackageMenuCommand instead recomputes Visible and
 * Enabled on each BeforeQueryStatus by asking IsVisible about the selected hierarchy.
 * ProjectAwareMenuCommand sets IsVisibleRequested from a project kind according to its
 * VisibilityCondition. Both static handlers catch exceptions and pass them to ErrorReporter2.
 */
using System.ComponentModel.Design;
using System;
using Microsoft.VisualStudio.Shell;
using VisualGDB;
using VisualGDB.VSPackage;

internal partial class ExecutableMenuCommand : MenuCommand, UiContextListener
{
    VisualGDBPackageCommon pkg;
    public bool IsAlwaysVisible;
    /// <summary>
    /// Chooses which MenuCommand property the two flags drive: Enabled when true, Visible when
    /// false, which is the default.
    /// </summary>
    public bool UsesEnabledState;
    public readonly Guid CommandGuid;
    /// <summary>
    /// A null groupID leaves CommandGuid as Guid.Empty; any other string must parse as a GUID, or
    /// the Guid constructor throws.
    /// </summary>
    public ExecutableMenuCommand(VisualGDBPackageCommon pkg, CommandID itemCmdId, string groupID) : base(Execute, itemCmdId)
    {
        this.pkg = pkg;
        if (groupID == null)
            CommandGuid = Guid.Empty;
        else
            CommandGuid = new Guid(groupID);
    }

    /// <summary>
    /// A shared delegate handed to the base; the sender is the command itself, cast back to reach
    /// the instance Execute, and exceptions go to ErrorReporter2 instead of the shell.
    /// </summary>
    static void Execute(object o, EventArgs e)
    {
        try
        {
            ((ExecutableMenuCommand)o).Execute();
        }
        catch (Exception ex)
        {
            ErrorReporter2.HandleException(ex);
        }
    }

    /// <summary>
    /// Both flags start true, and the effective state is their AND. Example: IsVisibleRequested
    /// true with IsEnabledRequested false gives false, so the command is hidden or disabled.
    /// </summary>
    bool m_Visible = true;
    bool m_ModeVisible = true;
    public virtual bool IsVisibleRequested
    {
        get
        {
            return m_Visible;
        }
        set
        {
            m_Visible = value;
            if (UsesEnabledState)
                this.Enabled = m_Visible && m_ModeVisible;
            else
                this.Visible = m_Visible && m_ModeVisible;
        }
    }

    public virtual bool IsEnabledRequested
    {
        get
        {
            return m_ModeVisible;
        }
        set
        {
            m_ModeVisible = value;
            if (UsesEnabledState)
                this.Enabled = m_Visible && m_ModeVisible;
            else
                this.Visible = m_Visible && m_ModeVisible;
        }
    }

    public override bool Enabled
    {
        get { return base.Enabled; }
        set
        {
            base.Enabled = value;
        }
    }

    /// <summary>
    /// Raises Executed with a null sender and null args, so handlers cannot tell which command
    /// fired; an override replaces this unless it calls base.
    /// </summary>
    public virtual void Execute()
    {
        if (Executed != null)
            Executed(null, null);
    }

    /// <summary>
    /// Diagnostic text such as the full type name followed by ' [disabled]' and/or ' [hidden]'.
    /// </summary>
    public override string ToString()
    {
        string rs = GetType().FullName;
        if (!Enabled)
            rs += " [disabled]";
        if (!Visible)
            rs += " [hidden]";

        return rs;
    }

    internal event EventHandler Executed;
}
partial class PackageMenuCommand : OleMenuCommand, UiContextListener
{
    public readonly Guid CommandGuid;
    protected VisualGDBPackageCommon Package;
    protected CommandID CommandId;

    /// <summary>
    /// Sets Enabled when usesEnabledState is true (the default), otherwise Visible;
    /// OnBeforeQueryStatus rewrites both on the next status query.
    /// </summary>
    public bool IsActive2
    {
        get { return m_IsActive2; }
        set
        {
            m_IsActive2 = value;
            if (usesEnabledState)
                Enabled = m_IsActive2;
            else
                Visible = m_IsActive2;
        }
    }

    bool m_IsActive2 = true;
    protected bool usesEnabledState = true;

    public PackageMenuCommand(VisualGDBPackageCommon pkg, CommandID itemCmdId) : base(Execute, itemCmdId)
    {
        this.Package = pkg;
        CommandId = itemCmdId;
        this.BeforeQueryStatus += OnBeforeQueryStatus;
    }
    public PackageMenuCommand(VisualGDBPackageCommon pkg, VisualGDBCommand cmd) : this(pkg, new CommandID(typeof(VisualGDBCommand).GUID, (int)cmd))
    {
    }
    public PackageMenuCommand(VisualGDBPackageCommon pkg, CommandGroupId cmd) : this(pkg, new CommandID(typeof(CommandGroupId).GUID, (int)cmd)) { }

    /// <summary>
    /// Only this constructor sets CommandGuid; the others leave it as Guid.Empty.
    /// </summary>
    public PackageMenuCommand(VisualGDBPackageCommon pkg, VisualGDBCommand cmd, string groupID) : this(pkg, cmd)
    {
        if (groupID == null)
            CommandGuid = Guid.Empty;
        else
            CommandGuid = new Guid(groupID);
    }

    /// <summary>
    /// The current Enabled value goes in by ref, so IsVisible can return visibility and also change
    /// enablement; whatever it leaves in the variable is written back to Enabled.
    /// </summary>
    void OnBeforeQueryStatus(object sender, EventArgs e)
    {
        var oldVisibility = this.Enabled;
        var hierarchy = Package.CommandManager.SelectedHierarchy;
        this.Visible = IsVisible(hierarchy, ref oldVisibility);
        this.Enabled = oldVisibility;
    }

    static void Execute(object sender, EventArgs e)
    {
        try
        {
            PackageMenuCommand cmd = (PackageMenuCommand)sender;
            cmd.Execute(cmd.Package.CommandManager.SelectedHierarchy);
        }
        catch (Exception ex)
        {
            ErrorReporter2.HandleException(ex);
        }
    }

    public virtual void Execute(object context)
    {
    }

    /// <summary>
    /// The default hides the command: a subclass that does not override this is never visible after
    /// a status query.
    /// </summary>
    protected virtual bool IsVisible(object context, ref bool wasEnabled)
    {
        return false;
    }
}
abstract class ProjectAwareMenuCommand : ExecutableMenuCommand
{
    protected AddInController context;
    public readonly VisibilityCondition VisibilityRule;
    public readonly bool UsesDefaultVisibility;

    /// <summary>
    /// Reached only through the overloads below, each of which builds the CommandID from a
    /// different GUID (the settings page GUID, or the GUID of the CommandGroupId or CommandSetId
    /// type) with the enum value as the number.
    /// </summary>
    ProjectAwareMenuCommand(AddInController controller, VisibilityCondition rule, bool usesDefaultVisibility, CommandID itemCmdId, string groupID) : base(controller.Package, itemCmdId, groupID)
    {
        this.context = controller;
        this.VisibilityRule = rule;
        this.UsesDefaultVisibility = usesDefaultVisibility;
    }

    protected ProjectAwareMenuCommand(AddInController controller, VisibilityCondition rule, bool usesDefaultVisibility, VSMainCommand id, string groupID) :
        this(controller, rule, usesDefaultVisibility, new CommandID(ProjectGuids.SettingsPageGuidValue, (int)id), groupID)
    {
    }

    protected ProjectAwareMenuCommand(AddInController controller, VisibilityCondition rule, bool usesDefaultVisibility, CommandGroupId id, string groupID) :
        this(controller, rule, usesDefaultVisibility, new CommandID(typeof(CommandGroupId).GUID, (int)id), groupID)
    {
    }

    protected ProjectAwareMenuCommand(AddInController controller, VisibilityCondition rule, bool usesDefaultVisibility, CommandSetId id, string groupID) :
        this(controller, rule, usesDefaultVisibility, new CommandID(typeof(CommandSetId).GUID, (int)id), groupID)
    {
    }

    /// <summary>
    /// Values not listed, such as Never and Reserved, fall into default and leave
    /// IsVisibleRequested unchanged, as PreserveCurrent does. Example: AndroidGradle is true under
    /// both NotNoneOrOther and Group2To4, while Other is false under NotNoneOrOther and true under
    /// Group2To4.
    /// </summary>
    public virtual void ApplyProjectSpecificVisibility(AndroidProjectKind kind, VisualGDBProjectSettings2 settings, bool normalCondition)
    {
        switch (this.VisibilityRule)
        {
            default:
            case VisibilityCondition.PreserveCurrent:
            case VisibilityCondition.PreserveCurrentAlt:
                break;
            case VisibilityCondition.Inherit:
                IsVisibleRequested = normalCondition;
                break;
            case VisibilityCondition.NotNoneOrOther:
                IsVisibleRequested = kind != AndroidProjectKind.None && kind != AndroidProjectKind.Other;
                break;
            case VisibilityCondition.Group2To4:
                IsVisibleRequested = kind == AndroidProjectKind.AndroidNdk || kind == AndroidProjectKind.Other || kind == AndroidProjectKind.AndroidGradle;
                break;
            case VisibilityCondition.KindOneWithCheckB:
                IsVisibleRequested = kind == AndroidProjectKind.VisualGDB && ProjectTypeDetector.IsEmbeddedProject(settings);
                break;
            case VisibilityCondition.KindOneWithCheckC:
                IsVisibleRequested = kind == AndroidProjectKind.VisualGDB && ProjectTypeDetector.IsLinuxProject(settings);
                break;
            case VisibilityCondition.KindOneWithCheckA:
                IsVisibleRequested = kind == AndroidProjectKind.VisualGDB && ProjectTypeDetector.IsCMakeProject(settings);
                break;
        }
    }

    public enum VisibilityCondition
    {
        Never = 0,
        NotNoneOrOther = 1,
        Group2To4 = 2,
        KindOneWithCheckB = 3,
        PreserveCurrent = 4,
        PreserveCurrentAlt = 5,
        KindOneWithCheckC = 6,
        KindOneWithCheckA = 7,
        Inherit = 8,
        Reserved = 9,
    }
}
