using System;

namespace ObraVik.VSPackage
{
	/// <summary>
	/// The project service the kernel project factory shares between the kernel projects it opens:
	/// it holds the settings every such project gets (the type of its project designer).
	/// </summary>
	public class KernelProjectService
	{
		/// <summary>What every kernel project opened through the service gets.</summary>
		public class Options
		{
			/// <summary>The editor factory that opens the project's properties (the project designer).</summary>
			public Type DesignerFactoryType;
		}

		public readonly Options Settings;

		public KernelProjectService(Options options)
		{
			Settings = options ?? throw new ArgumentNullException(nameof(options));
		}

		ProjectImageList _Icons;

		/// <summary>The icons of the kernel projects' trees, which also carry the designer type the projects report.</summary>
		internal ProjectImageList Icons => _Icons ?? (_Icons = new ProjectImageList(new ProjectImageList.ImageTypeHandle { ImageType = Settings.DesignerFactoryType }));
	}
}
