/*
 * Describes how a C++ project gets a JalsaVioProfile and how its settings are reached.
 * BuildProfileForSupportedCppProject makes the profile from a DTE project object, a configuration
 * string that includes the platform, and a language service. CanAccessJalsaVioSettings and
 * AccessJalsaVioSettings both take that profile, and the second returns a disposable accessor. The
 * accessor maps directories, turns found directories into suggested configuration changes, applies
 * such changes, and looks up fixes for missing symbols.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;

namespace GalleRio.CppEngine
{
	public interface IProjectArgumentExtractor
	{
		JalsaVioProfile BuildProfileForSupportedCppProject(object dteProject, string configurationIncludingPlatform, ICppLanguageService service);
		bool CanAccessJalsaVioSettings(JalsaVioProfile profile);
		IProjectSettingsAccessor AccessJalsaVioSettings(JalsaVioProfile profile, object IDELevelInfo);
		/// <summary>
		/// reloadPending is passed by ref, so an implementation can change the caller's variable to
		/// report back.
		/// </summary>
		void OnMultiFileSearchOperationStarting(object hierarchyObject, JalsaVioProfile profile, IMultiProjectInformationProvider provider, bool ignoreValidityFlags, ref bool reloadPending);
	}

	public interface IProjectSettingsAccessor: IDisposable
	{
		IBuildSettingsAccesor BuildSettingsAccessor { get;}
		AutoDiscoveredDirectory MapDirectoryPath(string dir);
		/// <summary>
		/// The returned array fits the IEnumerable parameter of ApplyConfigurationChanges, so the
		/// suggestions can be applied directly or filtered first.
		/// </summary>
		SuggestedConfigurationChange[] TranslateFoundDirectoriesToConfigurationChanges(List<string> directories);
		void ApplyConfigurationChanges(IEnumerable<SuggestedConfigurationChange> changes);
		MissingSymbolFix[] LookupFixesForMissingSymbol(string symbolName);
	}
}
