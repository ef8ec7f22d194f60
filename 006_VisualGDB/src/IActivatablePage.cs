/// <summary>
/// A settings page that is told when it is shown, so that it can load what it shows.
/// </summary>
public interface IActivatablePage
{
}
