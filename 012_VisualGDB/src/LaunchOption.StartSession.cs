/// <summary>
/// The launched and attached programs prepare their sessions through StartSession.
/// </summary>
internal partial class LaunchDebugProgram
{
	void ITestHostSession.c_2(CompletionCallback callback)
	{
		StartSession(callback);
	}
}

internal abstract partial class AttachDebugProgramBase
{
	void ITestHostSession.c_2(CompletionCallback callback)
	{
		StartSession(callback);
	}
}
