/// <summary>
/// How background work of the language service is run (ServiceHost.RunInBackground).
/// </summary>
public enum BackgroundWorkMode
{
	/// <summary>On a worker thread of the pool.</summary>
	Pooled,
	/// <summary>On a thread of its own, for work that may take long.</summary>
	LongRunning,
}
