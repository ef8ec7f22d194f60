/*
 * A settings session for one profile. It maps directories to AutoDiscoveredDirectory entries,
 * turns found directories into suggested changes, applies the chosen changes and looks up fixes
 * for missing symbols. Dispose it when done.
 */
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Disposable settings session for one jalsavio profile.
	/// </summary>
	public interface IProjectSettingsAccessor : IDisposable
	{
		IBuildSettingsAccesor BuildSettingsAccessor { get; }
		AutoDiscoveredDirectory MapDirectoryPath(string dir);


		SuggestedConfigurationChange[] TranslateFoundDirectoriesToConfigurationChanges(List<string> directories);
		void ApplyConfigurationChanges(IEnumerable<SuggestedConfigurationChange> changes);
		MissingSymbolFix[] LookupFixesForMissingSymbol(string symbolName);
	}
}
