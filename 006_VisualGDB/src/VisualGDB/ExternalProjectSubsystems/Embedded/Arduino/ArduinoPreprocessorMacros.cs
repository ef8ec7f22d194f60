/*
 * Splits preprocessor macros into those used in every configuration and those added only to debug
 * builds or only to release builds.
 */
using System.Xml.Serialization;
using ZalmeZa;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using System.Security.Cryptography;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	public struct ArduinoPreprocessorMacros
	{
		public string[] Common, DebugOnly, ReleaseOnly;
	}
}
