namespace BSPEngine
{
	/// <summary>
	/// Lets a debug method skip programming firmware that the device already holds. When the
	/// condition holds, the method's settings get VarsToProgram if the built firmware differs from
	/// the one last programmed and VarsToSkip if it is the same; output of the stub that matches
	/// ProgramCommandRegex tells that programming took place.
	/// </summary>
	public class AutoProgramProfile
	{
		public Condition AutoProgramCondition;
		public string ProgramCommandRegex;
		public SysVarEntry[] VarsToProgram;
		public SysVarEntry[] VarsToSkip;
	}
}
