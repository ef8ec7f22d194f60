/*
 * Disposable handle to a plotted graph that reports the graph's color.
 */
using System;
using System.Drawing;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public interface IScalarVariableGraphHandle: IDisposable
	{
		Color Color { get; }
	}
}
