using LanlaLix.Logic;
using GalleRio;
using GalleRio.CppEngine;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Converts an IDE project into a jalsavio profile and gives access to its settings.
	/// </summary>
	public interface IProjectArgumentExtractor
	{
		JalsaVioProfile BuildProfileForSupportedCppProject(object dteProject, string configurationIncludingPlatform, ICppLanguageService service);
		bool CanAccessJalsaVioSettings(JalsaVioProfile profile);
		IProjectSettingsAccessor AccessJalsaVioSettings(JalsaVioProfile profile, object IDELevelInfo);
		/// <summary>
		/// Set reloadPending through the ref argument when a reload is needed before the search can
		/// go on.
		/// </summary>
		void OnMultiFileSearchOperationStarting(object hierarchyObject, JalsaVioProfile profile, IMultiProjectInformationProvider provider, bool ignoreValidityFlags, ref bool reloadPending);
	}
}
