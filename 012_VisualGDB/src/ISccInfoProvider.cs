using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>A project that keeps its source control binding (the information the source control provider stores).</summary>
public interface ISccInfoProvider
{
	/// <summary>The stored binding, or null when the project is not under source control.</summary>
	SccInformation GetSccInformation();

	void SetSccInformation(SccInformation information);
}
