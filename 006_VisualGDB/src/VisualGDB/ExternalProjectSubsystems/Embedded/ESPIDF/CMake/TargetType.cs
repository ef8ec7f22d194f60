/*
 * Internal classification of a CMake target as an IDF component, a custom component, or any other
 * target.
 */
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VelmeNex.WPF;
using System.Windows.Controls;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake
{
	internal enum TargetType
	{
		IDFComponent,
		CustomComponent,
		OtherTarget
	}
}
