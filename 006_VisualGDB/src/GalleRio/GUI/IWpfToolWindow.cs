namespace GalleRio.GUI
{
	/// <summary>
	/// A tool window whose content is a WPF element.
	/// </summary>
	public interface IWpfToolWindow : IToolWindowBase
	{
	}
}
