namespace LanlaLix.Logic
{
	/// <summary>
	/// The function instrumentation selection of the dynamic analysis page, stored with the
	/// embedded debug settings and handed back to the page as one object.
	/// </summary>
	public class InstrumentedFunctionSettings
	{
	}
}
