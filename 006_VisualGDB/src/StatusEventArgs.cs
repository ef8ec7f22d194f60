/*
 * Event arguments carrying one status message string.
 */
using System;

class StatusEventArgs : EventArgs
{
	public string Message;
}
