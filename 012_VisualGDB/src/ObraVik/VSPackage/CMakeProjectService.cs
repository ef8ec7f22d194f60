using System;
using System.Collections.Generic;

namespace ObraVik.VSPackage
{
	/// <summary>
	/// The project service the advanced project factory shares between the CMake projects it
	/// opens: it holds the property pages every such project shows.
	/// </summary>
	public class CMakeProjectService
	{
		/// <summary>The property pages of the CMake projects opened through the service.</summary>
		public class Options
		{
			public Type ItemsPageType;
			public Type DebugPageType;
			public Type HeadersPageType;
			public Type AdvancedPageType;
			public Type DeploymentPageType;

			/// <summary>Every property page type by its name (ProjectPropertyPages.PageTypesByName).</summary>
			public Dictionary<string, Type> PageTypes;
		}

		public readonly Options Settings;

		public CMakeProjectService(Options options)
		{
			Settings = options ?? throw new ArgumentNullException(nameof(options));
		}

		ProjectHost _Icons;

		/// <summary>The icons and property editors of the CMake projects' trees.</summary>
		internal ProjectHost Icons => _Icons ?? (_Icons = new ProjectHost(new ProjectHost.ImageTypeSet
		{
			PrimaryImageType = Settings.ItemsPageType,
			ProviderImageType = Settings.DebugPageType,
			BuildImageType = Settings.HeadersPageType,
			DefaultImageType = Settings.AdvancedPageType,
			ExtraImageType = Settings.DeploymentPageType,
			TypeByName = Settings.PageTypes
		}));
	}
}
