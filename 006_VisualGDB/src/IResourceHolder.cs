/*
 * A disposable resource that applies itself to a data sink.
 */
using System;

internal interface IResourceHolder : IDisposable
{
	void Apply(IDataSink sink);
}
