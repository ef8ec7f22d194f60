using System;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Marks the accessor of a value a list shows but does not let the user edit (e.g. the names
	/// and values of the predefined build variables).
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false)]
	public sealed class ReadOnlyMarkerAttribute : Attribute
	{
	}
}
