using System;
using System.Collections.Generic;

namespace ObraVik.VSPackage
{
	/// <summary>
	/// The project service for projects whose tree comes from their code model rather than from a
	/// CMake build: it holds the designer and property pages every such project gets.
	/// </summary>
	public class CodeModelProjectService
	{
		/// <summary>The designer and property pages of the projects opened through the service.</summary>
		public class Options
		{
			public Type DesignerFactoryType;
			public Type ExportedSettingsPageType;
			public Type DebugPageType;

			/// <summary>Every property page type by its name (ProjectPropertyPages.PageTypesByName).</summary>
			public Dictionary<string, Type> PageTypes;
		}

		public readonly Options Settings;

		public CodeModelProjectService(Options options)
		{
			Settings = options ?? throw new ArgumentNullException(nameof(options));
		}

		Images _Icons;

		/// <summary>The icons and property editors of the code-model projects' trees.</summary>
		internal Images Icons => _Icons ?? (_Icons = new Images(new Images.ImageListSetup
		{
			FirstType = Settings.DesignerFactoryType,
			SecondType = Settings.ExportedSettingsPageType,
			ThirdType = Settings.DebugPageType,
			TypeMap = Settings.PageTypes
		}));
	}
}
