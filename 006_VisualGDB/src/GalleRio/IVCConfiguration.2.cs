/*
 * Describes a single build configuration of a project, with naming, macro expansion, custom
 * properties and design-time builds. It can also be converted into a makefile or an MSBuild
 * configuration.
 */
using GalleRio;
using GalleRio.CppEngine;
using System;

namespace GalleRio
{
	public interface IVCConfiguration
	{
		void Remove();

		string Name { get; set; }
		string PlatformName { get; }
		string NameIncludingPlatform { get; set; }
		IMakeConfiguration ConvertToMakefileConfiguration();
		IMSBuildConfiguration ConvertToMSBuildConfiguration();
		void DisableDefaultIncludeDirs();
		string OutputDirectoryName { get; set; }
		string ExpandMacros(string expr);
		bool IsMakefileConfiguration { get; }
		/// <summary>
		/// expandVariables defaults to true, so values are returned with variables expanded unless
		/// the caller asks otherwise.
		/// </summary>
		string GetCustomPropertyValue(string rulesetName, string propertyName, bool expandVariables = true);
		void SetCustomPropertyValue(string rulesetName, string propertyName, string value);
		IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets);

		bool TryRegisterPropertyChangeHandler(EventHandler handler);
	}
}
