/*
 * Operations keyed by InstallPath: attach a deployment plan, detach, clone, load, initialize,
 * open, close or compose a path, list its dependencies, and subscribe a callback filtered by
 * pattern.
 */
using System;
using System.Collections.Generic;

public interface IBuildGraphService
{
	void Attach(DeploymentPlan plan);
	void Detach(InstallPath path);
	IEnumerable<FileOperationRunner.FileSystemEntry> GetDependencies(InstallPath path, bool recursive);
	InstallPath Clone(InstallPath path);
	FileOperationRunner.RemoteOperation Load(InstallPath path);
	/// <summary>
	/// Callers that leave out force pass false.
	/// </summary>
	void Initialize(InstallPath path, bool create, bool force = false);
	void Close(InstallPath path);
	FileOperationRunner.DirectoryHandle Open(InstallPath path);
	/// <summary>
	/// When recursive is set, the subscription reaches items below path too.
	/// </summary>
	void Subscribe(InstallPath path, string filter, bool recursive, FileOperationRunner.WatchOptions options, Action<FileSystemItem> callback);
	FileOperationRunner.CompositeOperation Compose(InstallPath path);
}
