/*
 * Holds the names of build variables: single names for the maximum upload size and maximum upload
 * data size, and arrays of names for the compiler command and compiler path.
 */
using System.Xml.Serialization;
using ZalmeZa;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	public struct ArduinoVariableNames
	{
		public string MaximumUploadSize;
		public string MaximumUploadDataSize;
		public string[] CompilerCommand;
		public string[] CompilerPath;
	}
}
