/*
 * Queues a synchronization of every project directory set to sync on project load, unless
 * load-triggered syncing is disabled in settings. Each directory is queued with the project's
 * default remote host and sync cache on a SyncDirectoriesRepair obtained from the context, and
 * Repair later opens one connection per host and synchronizes that host's directories in a single
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Backend.Subsystems.Project;

internal class SyncDirectoriesCheck : IPathMapper2
{
	public JobState MapPath(IComponentHost context)
	{
		if (!HostHelpers.AppServices.AppSettings.Common.Other.DisableLoadTriggeredSynchronizedFolders)
			foreach (var d in context.Project.GetSynchronizedDirectories(DirectorySyncTriggers.ProjectLoad).EnsureNotNull())
				context.Create<SyncDirectoriesRepair>().Enqueue(d, context.Project.DefaultRemoteHost, context.Project.SyncCache);
		return JobState.None;
	}

	class SyncDirectoriesRepair : IProjectSource2, IRepairable
	{
		public string Title => "Synchronize project directories";

		public ProjectRepairPrompt Prompt => null;

		public ErrorCode2 ProjectSettings => ErrorCode2.Value2;

		public void Repair(IDebugSessionCommands context, object property)
		{
			// Requests are grouped by host; an exception for one host is reported and does not
			// stop the remaining hosts.
			if (Requests.Count > 0)
				foreach (var hostAndRequests in Requests.GroupBy(r => r.Host))
					try
					{
						using (var ctx = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(hostAndRequests.Key, AccessFlags8.None, null))
						{
							// Duplicate directories for the same host are dropped using the
							// directory comparer, so each is synchronized once.
							var requests = hostAndRequests.Distinct(new SyncRequest.DirectoryComparer()).ToArray();
							ctx.RunSync(
								requests.ArraySelect(r => r.Directory.TransferAction.ToQuickSyncRequest(null)),
								null,
								"Synchronizing directories on " + ctx.RemoteSettings?.UserFriendlyHostName,
								requests.ArraySelect(r => r.Settings), false);
						}
					}
					catch (Exception ex)
					{
						MessageDialogs.ReportUnhandled(ex, true);
					}
		}

		internal void Enqueue(SynchronizedDirectory request, RemoteHostSettings host, ITransferOptionsSource settings) => this.Requests.Add(new SyncRequest(request, host, settings));

		/// <summary>
		/// Filled by Enqueue during MapPath and consumed by Repair.
		/// </summary>
		List<SyncRequest> Requests = new List<SyncRequest>();
	}

	struct SyncRequest
	{
		public readonly SynchronizedDirectory Directory;
		public readonly RemoteHostSettings Host;
		public readonly ITransferOptionsSource Settings;
		public SyncRequest(SynchronizedDirectory request, RemoteHostSettings remoteHost, ITransferOptionsSource settings)
		{
			Directory = request;
			Host = remoteHost;
			Settings = settings;
		}
		/// <summary>
		/// Compares requests by directory alone, ignoring host and settings.
		/// </summary>
		public class DirectoryComparer : IEqualityComparer<SyncRequest>
		{
			public bool Equals(SyncRequest x, SyncRequest y) => this.RequestComparer.Equals(x.Directory, y.Directory);
			public int GetHashCode(SyncRequest obj) => this.RequestComparer.GetHashCode(obj.Directory);
			SynchronizedDirectory.Comparer RequestComparer = new SynchronizedDirectory.Comparer();
		}
	}
}
