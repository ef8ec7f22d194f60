using System.Windows;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;

/// <summary>
/// The file system a settings page or window browses: the one of the given build machine, or the
/// local one when no valid machine is set. The static helpers put it into a resource dictionary
/// under the key the path editors look up (the default accessor key unless another is given).
/// </summary>
public class ModelAccessorWrapper : IFSAccessor
{
	readonly IFSAccessor _Accessor;

	public readonly RemoteHostSettings Host;

	public ModelAccessorWrapper(RemoteHostSettings host)
	{
		Host = host;
		if (RemoteHostSettings.IsValid(host))
			_Accessor = new RemoteFSAccessor(host);
		else
			_Accessor = new LocalFSAccessor();
	}

	public string BrowseFile(FileBrowseRequest request) => _Accessor.BrowseFile(request);

	public string BrowseFolder(FolderBrowseRequest request) => _Accessor.BrowseFolder(request);

	/// <summary>Makes the path editors of the resources browse the given machine.</summary>
	public static void Update(ResourceDictionary resources, RemoteHostSettings host, object accessorKey)
	{
		if (resources == null)
			return;
		resources[accessorKey ?? ModelTransformerKeys.DefaultFSAccessor] = new ModelAccessorWrapper(host);
	}

	/// <summary>The same as Update, for the message boxes and path editors of a window.</summary>
	public static void LoadCommonMessageBoxResources(ResourceDictionary resources, RemoteHostSettings host, object accessorKey) => Update(resources, host, accessorKey);
}
