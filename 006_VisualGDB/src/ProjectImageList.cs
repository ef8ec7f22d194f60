using System;
using System.Windows.Forms;

/// <summary>
/// Icon order must match the ImageIndex enum exactly, because images are looked up by their
/// position in the list.
/// </summary>
class ProjectImageList : FileCategoryIcons
{
	public readonly ImageTypeHandle ImageTypes;
	public static readonly IResolver Factory = new CompressionModeFactory();
	/// <summary>
	/// Each value is an index into IconList. A new value needs its image added at the same position
	/// in Initialize.
	/// </summary>
	public enum ImageIndex
	{
		VisualKernel,Progress,Error, CMakeError,Package, File_CPP,Folder_Filter_Closed,Folder_Filter_Open, Folder_Normal_Closed,Folder_Normal_Open, Folder_Packages_Closed,Folder_Packages_Open,File_Generic	,File_Header, Reference, KernelError
	}

	public struct ImageTypeHandle
	{
		public Type ImageType;
	}

	/// <summary>
	/// File_Generic is the fallback icon for file kinds that have no mapping.
	/// </summary>
	public ProjectImageList(ImageTypeHandle imageTypes) : base(typeof(ImageIndex), (int)ImageIndex.File_Generic)
	{
		ImageTypes = imageTypes;
	}

	protected override void Initialize()
	{
		IconList.ColorDepth = ColorDepth.Depth32Bit;
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.vkrnl16);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.progress16);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.err16);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.cmake_error);
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.package);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.file_cpp);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_closed);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_open);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_closed1);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_open1);
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_closed);
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_open);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.file_generic);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.hpp_file);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.reference);
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.kernel_err);
	}

	/// <summary>
	/// Supports only Gzip and Xz, and any other format throws. Xz depends on an external tool path
	/// being located.
	/// </summary>
	public class CompressionModeFactory : IResolver
	{
		public IPayloadReader Resolve(StorageFormat.CompressionFormat format)
		{
			switch (format)
			{
				case StorageFormat.CompressionFormat.GZip:
					return new GzipCodec();
				case StorageFormat.CompressionFormat.Xz:
					return new XzCodec(KernelToolsLocator.Instance.XzPath);
				default:
					throw new ArgumentException("Invalid compression mode: " + format.ToString());
			}
		}
	}
}
