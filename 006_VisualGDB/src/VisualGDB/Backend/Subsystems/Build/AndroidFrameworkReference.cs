/*
 * Holds a single framework ID string for a framework reference.
 */
using VisualGDB.Common_GUI;
using VelmeNex.WPF.SmartTextEditors;

namespace VisualGDB.Backend.Subsystems.Build
{
	public struct  AndroidFrameworkReference
	{
		public string FrameworkID;		
	}
}
