namespace VisualGDBExtensibility
{
	/// <summary>
	/// A debugger for a language that runs on top of the native program (e.g. a script engine);
	/// a session lists the ones it has.
	/// </summary>
	public interface IHighLevelLanguageEngine
	{
	}
}
