/*
 * Carries an IntelliSenseSetupProgressObject to event handlers through a public field.
 */
using System;

namespace GalleRio.CppEngine
{
	public class ProjectSetupProgressEventArgs : EventArgs
    {
		public IntelliSenseSetupProgressObject ProgressObject;
    }
}
