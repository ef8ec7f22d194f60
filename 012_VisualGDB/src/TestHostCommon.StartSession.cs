/// <summary>
/// A test host prepares its session once it has received the run details of the test process.
/// </summary>
internal partial class TestHostSession
{
	void ITestHostSession.c_2(CompletionCallback callback)
	{
		BeginGetRunDetails(callback);
	}
}
