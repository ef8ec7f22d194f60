using System;

/// <summary>
/// Where a kernel pack cache reports what it does: timed steps (disposing the returned object ends
/// the step) and plain messages. The caches take none when nobody is listening.
/// </summary>
public interface CacheOptions2
{
	IDisposable BeginTiming(string name);

	void ReportMessage(string text);
}
