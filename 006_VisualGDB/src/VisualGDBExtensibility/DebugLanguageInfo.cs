using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// The source language of a frame or location, as the IDE names it.
	/// </summary>
	public struct DebugLanguageInfo
	{
		public string Name;
		public Guid GUID;
	}
}
