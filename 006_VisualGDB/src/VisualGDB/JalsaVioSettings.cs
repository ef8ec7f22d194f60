/*
 * Holds JalsaVio settings: a TriState switch, CFLAGS and CXXFLAGS strings, an external source file
 * list, and extra and code analyzer settings. It also lists build log sink request kinds, where
 * Invalid is the default 0.
 */
using GalleRio.CppEngine;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;


namespace VisualGDB
{
	public struct JalsaVioSettings
	{
		public TriState Enabled;
		public string CFLAGS, CXXFLAGS;
		public string ExternalSourceFileList;
		public PerProjectJalsaVioSettings ExtraSettings;
		public CppEngine.CodeAnalyzerSettings CodeAnalyzerSettings;
	}

	public enum AdvancedBuildLogSinkRequestType { Invalid, Build, Clean, Rebuild, Launch, Configure, Auxiliary, }
}
