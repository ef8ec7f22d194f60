using System;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// Marks the method that raises PropertyChanged for the property named by its argument.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class NotifyChangedAttribute : Attribute
	{
	}
}
