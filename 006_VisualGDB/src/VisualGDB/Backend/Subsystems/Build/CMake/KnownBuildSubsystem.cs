/*
 * Names the build tool in use, with Default first and Other for any tool not listed.
 */
using ZalmeZa;
using VisualGDB.Common_GUI;
using VelmeNex.WPF.SmartTextEditors;


namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	public enum KnownBuildSubsystem
	{
		Default,
		UnixMake,
		MinGWMake,
		Ninja,
		Other,
	}
}
