/*
 * Returns an IDisposable from Create, typed no further than that.
 */
using System;

public interface IDisposableFactory
{
	IDisposable Create();
}
