/*
 * Adds a clickable text button on top of ITopBarControl, and a disposable model that is driven by
 * periodic update calls.
 */
using System;

namespace GalleRio.CppEngine
{
	public interface ITopBarButton : ITopBarControl
	{
		string Text {get;}
		void HandleClick();
	}
	public interface ITopSourceBarModel: IDisposable
	{
		void DoPeriodicUpdates();
	}
}
