// Stand-in for the engine side of a parsed translation unit (exporting its parse results,
// resolving names in it, checking it is up to date). That engine is not part of this build; no
// nb object is ever created here, since the code database stand-in refuses to parse.
internal partial class nb
{
	public void Dispose()
	{
	}
}
