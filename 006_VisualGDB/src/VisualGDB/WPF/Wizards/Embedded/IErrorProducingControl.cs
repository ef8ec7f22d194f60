/*
 * Exposes an error string and an event for when it changes.
 */
using System;

namespace VisualGDB.WPF.Wizards.Embedded
{
	public interface IErrorProducingControl
	{
		event EventHandler ErrorChanged;
		string Error { get; }
	}
}
