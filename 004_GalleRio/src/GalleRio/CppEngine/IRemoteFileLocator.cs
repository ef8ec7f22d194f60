/*
 * Describes a disposable locator that receives a list of missing header names and repairs the
 * items the user selects. It reports discovery and repair progress through properties and change
 * notification, and signals finished background repairs through an event.
 */
using System;
using System.ComponentModel;

namespace GalleRio.CppEngine
{
	public interface IRemoteFileLocator: INotifyPropertyChanged, IDisposable
	{
		void SetMissingHeaderFileList(string[] missingHeaders);
		void RepairSelectedItems(DiscoveredHeaderContainer[] items);
		event EventHandler<BackgroundRepairCompleteEventArgs> BackgroundRepairCompleted;
		string DiscoveryStatus { get;}
		IntelliSenseSetupProgressObject RepairStatus { get;}
		DiscoveredRemoteFilesSummary DiscoveredFiles { get;}
		RemoteFileLocatorHint Hint { get;}
	}
}
