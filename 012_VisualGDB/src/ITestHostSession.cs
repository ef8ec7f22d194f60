/// <summary>
/// A program the engine attaches to that prepares its debug session itself (a launched program, an
/// attach target or a test host). c_2 starts the preparation and reports through the callback.
/// </summary>
internal interface ITestHostSession
{
	void c_2(CompletionCallback callback);
}
