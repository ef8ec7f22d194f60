/*
 * Supplies file and folder browsing for WPF controls, keyed to one project path that is stored at
 * construction and reused by every request.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;
using System.ServiceProcess;

public class ProjectFSAccessor : IFSAccessor
{
	public readonly string ProjectPath;

	public ProjectFSAccessor(string projectPath)
	{
		ProjectPath = projectPath;
	}

	public string BrowseFile(FileBrowseRequest request)
	{
		// Both browse methods take the Handle and RootOfMappedFolder from this lookup and pass
		// them to HostHelpers, returning that call's result unchanged.
		var drive = AdbCommand.CommandResult.Get(ProjectPath);
		var result = HostHelpers.ExecuteAndCache(new MessageHandler(drive.Handle), request.InitialValue, request.InitialDir, drive.RootOfMappedFolder, RemoteFSAccessor.ToDialogKind(request.Type), true);
		return result;
	}

	public string BrowseFolder(FolderBrowseRequest request)
	{
		var drive = AdbCommand.CommandResult.Get(ProjectPath);
		var result = HostHelpers.ResolveAndCache(new MessageHandler(drive.Handle), true, request.InitialValue, drive.RootOfMappedFolder, null);
		return result;
	}

	internal static void RegisterFSAccessor(ResourceDictionary resources, string projectPath, object accessorKey = null)
	{
		// Without a key, the accessor is stored under the default key, replacing any accessor
		// already there.
		resources[accessorKey ?? ModelTransformerKeys.DefaultFSAccessor] = new ProjectFSAccessor(projectPath);
	}
}
