using System;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Raised when missing headers were fetched in the background; ReattachToProject asks for the
	/// whole project to be reattached instead of only reparsing the file.
	/// </summary>
	public class BackgroundRepairCompleteEventArgs : EventArgs
	{
		public bool ReattachToProject;
	}
}
