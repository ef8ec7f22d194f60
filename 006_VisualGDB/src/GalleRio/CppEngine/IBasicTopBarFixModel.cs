namespace GalleRio.CppEngine
{
	/// <summary>
	/// A bar above the editor that explains a problem and offers one button that fixes it.
	/// </summary>
	public interface IBasicTopBarFixModel : ITopSourceBarModel
	{
		string Text { get; }
		string ButtonText { get; }
		void Execute();
	}
}
