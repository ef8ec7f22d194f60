/// <summary>
/// An editor command: an identifier, the title menus show, the key combination that runs it, and
/// the work it does on the editor it is invoked for.
/// </summary>
public abstract class CommandBase
{
	/// <summary>The unique textual identifier of the command.</summary>
	public readonly string ID;

	/// <summary>The title that appears in menus.</summary>
	public readonly string Title;

	/// <summary>The key combination that runs the command; null for none.</summary>
	public KeyBindings.KeyBinding Shortcut { get; set; }

	protected CommandBase(string id, string title)
	{
		ID = id;
		Title = title;
	}

	/// <summary>Runs the command on <paramref name="editor"/>.</summary>
	public abstract void Execute(object editor);

	public override string ToString() => Title ?? ID;
}
