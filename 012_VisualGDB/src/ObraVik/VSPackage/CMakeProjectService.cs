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
	}
}
