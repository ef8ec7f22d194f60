using GalleRio;

public interface IProjectConfigurationView
{
	ConfigurationId Project { get; }
	string[] GetNames();
	string Name { get; }
	IVCConfiguration Settings { get; }
	IProjectConfiguration Item { get; }
	IFileSource Toolchain { get; }
	void Save();
}
