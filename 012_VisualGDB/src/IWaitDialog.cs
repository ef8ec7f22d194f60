/// <summary>
/// A wait dialog shown while a long operation runs; dispose it to close the dialog.
/// </summary>
public interface IWaitDialog
{
}
