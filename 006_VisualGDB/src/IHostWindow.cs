/// <summary>
/// The window of the host that the user works in, as far as the core needs it: the progress area
/// docked in it, if any.
/// </summary>
public interface IHostWindow
{
	IProgressPresenter ProgressPresenter { get; }
}
