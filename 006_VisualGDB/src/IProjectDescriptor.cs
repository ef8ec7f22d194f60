using System;
using System.Collections.Generic;

public interface IProjectDescriptor
{
	/// <summary>
	/// includeAll widens the result beyond the default set of configurations.
	/// </summary>
	IEnumerable<IProjectConfiguration> GetItems(bool includeAll = false);
	string Name { get; }
	IProjectNode Resolve(ConfigurationId id);
	/// <summary>
	/// changed reports whether the update altered anything; save asks for the result to be stored.
	/// </summary>
	void Update(ConfigurationId id, IProjectConfiguration configuration, bool save, out bool changed);
	void AddEntries(string key, IEnumerable<string> values, bool replace);
	IAsyncLifecycle Find(string name);
	void Execute(Action action);
	bool Validate(string[] list1, string[] list2, string[] list3, string[] list4);
	ConfigurationId[] Files { get; }
	string Description { get; }
}
