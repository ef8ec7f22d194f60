/// <summary>
/// Pairs a boxed command enum value with a visibility rule and decides from three gating flags
/// whether the watcher gives it a placeholder; CommandTable holds the full list. Rule f never
/// shows, e, a and d follow the primary, secondary and extended flags, and b, g or any other value
/// always shows.
/// </summary>
public struct CommandDescriptor2
{
    /// <summary>
    /// A boxed enum whose type GUID and numeric value ProjectSelectionWatcher turns into a
    /// CommandID.
    /// </summary>
    public object Command;
    public VisibilityRule Visibility;

    public CommandDescriptor2(object command, VisibilityRule visibility = VisibilityRule.g)
    {
        this.Command = command;
        Visibility = visibility;
    }

    /// <summary>
    /// Example: rule d with extended off returns false, so the watcher registers no placeholder for
    /// that command.
    /// </summary>
    public bool IsVisible(bool primaryEnabled, bool secondaryEnabled, bool extendedEnabled)
    {
        switch (this.Visibility)
        {
            case VisibilityRule.f:
                return false;
            case VisibilityRule.e:
                return primaryEnabled;
            case VisibilityRule.a:
                return secondaryEnabled;
            case VisibilityRule.d:
                return extendedEnabled;
            case VisibilityRule.b:
                return true;
            default:
                return true;
        }
    }
}

static class CommandTable
{
    /// <summary>
    /// Under the watcher's fixed flags, the nine entries with rule d get no placeholder; the other
    /// ten do.
    /// </summary>
    public readonly static CommandDescriptor2[] Commands = new CommandDescriptor2[]{new CommandDescriptor2((CommandGroupId)4139, VisibilityRule.a),
    new CommandDescriptor2((CommandGroupId)4150, VisibilityRule.b),
    new CommandDescriptor2((CommandGroupId)4158, VisibilityRule.g),
    new CommandDescriptor2((CommandGroupId)4160, VisibilityRule.g),
    new CommandDescriptor2((CommandGroupId)4163, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4164, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4169, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4170, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4171, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4172, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4173, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4174, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4175, VisibilityRule.d),
    new CommandDescriptor2((CommandGroupId)4435, VisibilityRule.e),
    new CommandDescriptor2((CommandGroupId)4436, VisibilityRule.e),
    new CommandDescriptor2((CommandGroupId)4437, VisibilityRule.e),
    new CommandDescriptor2((CommandGroupId)4438, VisibilityRule.b),
    new CommandDescriptor2((CommandGroupId)4439, VisibilityRule.e),
    new CommandDescriptor2((CommandGroupId)4440, VisibilityRule.g)};
}
