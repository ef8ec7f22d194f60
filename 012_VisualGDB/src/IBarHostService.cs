/// <summary>
/// An editor bar manager that can tell which WPF control hosts the editor, so bars can follow its
/// theme and focus.
/// </summary>
public interface IBarHostService
{
	System.Windows.Controls.Control HostControl { get; }
}
