/*
 * Lets WPF file and folder pickers browse the machine a RemoteHostSettings describes.
 * ApplyHostResources and RegisterFSAccessor place an accessor for that host in a control's
 * resources, under DefaultFSAccessor unless a key is given, and BrowseFile and BrowseFolder open
 * the remote dialogs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;
using System.ServiceProcess;

public class RemoteFSAccessor : IFSAccessor
{
	public readonly RemoteHostSettings Settings;

	public RemoteFSAccessor(RemoteHostSettings settings)
	{
		Settings = settings;
	}

	public string BrowseFile(FileBrowseRequest request)
	{
		return PathTextBox.BrowseForFile(request.InitialValue, Settings, request.InitialDir, ToDialogKind(request.Type));
	}

	/// <summary>
	/// Only Save gives a save dialog; Open and any other value get an open dialog.
	/// </summary>
	public static RemoteFileDialog.DialogMode ToDialogKind(FileDialogType type)
	{
		switch (type)
		{
			case FileDialogType.Open:
			default:
				return RemoteFileDialog.DialogMode.Open;
			case FileDialogType.Save:
				return RemoteFileDialog.DialogMode.Save;
		}
	}

	public string BrowseFolder(FolderBrowseRequest request)
	{
		// The connection exists only for this browse and is disposed once ResolveAndCache returns;
		// its OpenSession serves as the command handler.
		using (var shell = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(Settings, AccessFlags8.None, null))
			return HostHelpers.ResolveAndCache(new MessageHandler(shell.OpenSession), false, request.InitialValue, Settings.HostName, null);
	}

	internal static void RegisterFSAccessor(ResourceDictionary resources, RemoteHostSettings settings, object accessorKey = null)
	{
		// Settings that fail IsValid remove the key, so no accessor for an earlier host stays
		// here.
		if (RemoteHostSettings.IsValid(settings))
			resources[accessorKey ?? ModelTransformerKeys.DefaultFSAccessor] = new RemoteFSAccessor(settings);
		else
			resources.Remove(accessorKey ?? ModelTransformerKeys.DefaultFSAccessor);
	}

	internal static void ApplyHostResources(UserControl uc, RemoteHostSettings settings, object accessorKey = null)
	{
		if (uc == null)
			return;

		// BuildMachine copies the accessor found under the default key, searching up from the
		// control, and DeploymentMachine copies the "TargetMachine" resource. Any other shortcut
		// name changes nothing.
		if (settings != null && settings.Transport == TransportType.BuiltinShortcut)
		{
			if (settings.HostName == "BuildMachine")
				uc.Resources[accessorKey ?? ModelTransformerKeys.DefaultFSAccessor] = uc.TryFindResource(ModelTransformerKeys.DefaultFSAccessor);
			else if (settings.HostName == "DeploymentMachine")
				uc.Resources[accessorKey ?? ModelTransformerKeys.DefaultFSAccessor] = uc.TryFindResource("TargetMachine");
		}
		else
			RegisterFSAccessor(uc.Resources, settings, accessorKey);
	}
}
