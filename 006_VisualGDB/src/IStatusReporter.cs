/*
 * Exposes a current status text and lets handlers subscribe to status strings.
 */
using System;

public interface IStatusReporter
{
	void Subscribe(Action<string> handler);
	string Text { get; }
}
