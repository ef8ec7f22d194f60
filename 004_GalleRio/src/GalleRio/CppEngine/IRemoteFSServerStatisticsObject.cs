/*
 * Describes a statistics object for one project: its name, its metrics, cached directory
 * snapshots, and a RecomputeMetrics call, with property change notification. The provider
 * interface exposes only the metrics array.
 */
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting;
using System.Windows;
using System.ComponentModel;

namespace GalleRio.CppEngine
{
	public interface IRemoteFSServerStatisticsObject : INotifyPropertyChanged
	{
		string ProjectName { get;}
		RemoteFSServerStatisticalMetric[] Metrics { get;}
		CachedDirectorySnapshot[] CachedDirectories { get;}
		void RecomputeMetrics();
	}

	public interface IRemoteFSServerStatisticsProvider
	{
		RemoteFSServerStatisticalMetric[] Metrics { get;}
	}
}
