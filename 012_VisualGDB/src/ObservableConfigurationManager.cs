using System;

/// <summary>A configuration manager that tells when configuration or platform names are added, removed or renamed.</summary>
public interface ObservableConfigurationManager
{
	/// <summary>Subscribes to changes of the configuration names.</summary>
	void i(EventHandler<ConfigNameChangedArgs> handler);
}
