using System;

internal partial class CMakeEditManager
{
	/// <summary>
	/// How AddTargetDependency expands a target template: Default asks before the CMakeLists file is
	/// changed and leaves the created files closed.
	/// </summary>
	[Flags]
	public enum TemplateExpansionMode
	{
		Default = 0,
		/// <summary>
		/// Changes the CMakeLists file without asking first.
		/// </summary>
		SkipConfirmation = 1,
		/// <summary>
		/// Opens the first file created from the template in the editor.
		/// </summary>
		OpenCreatedFile = 2,
	}
}
