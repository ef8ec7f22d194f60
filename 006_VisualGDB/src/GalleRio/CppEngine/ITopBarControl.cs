namespace GalleRio.CppEngine
{
	/// <summary>
	/// One control on an advanced top bar; the bar picks its view by the derived interface, such
	/// as ITopBarButton.
	/// </summary>
	public interface ITopBarControl
	{
	}
}
