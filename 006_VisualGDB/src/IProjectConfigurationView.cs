using GalleRio;

public interface IProjectConfigurationView
{
	ConfigurationId Project { get; }
	string[] GetNames();
	string Name { get; }
	IVCConfiguration Settings { get; }
	/// <summary>The include directories the configuration's compiler settings list (empty when none are set there).</summary>
	string[] GetIncludePaths();
	IProjectConfiguration Item { get; }
	IFileSource Toolchain { get; }
	void Save();
}
