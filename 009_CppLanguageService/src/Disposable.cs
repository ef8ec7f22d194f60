using System;

/// <summary>Releasing an object held in a field: it is disposed and the field cleared.</summary>
internal static class Disposable
{
	public static void Dispose<T>(ref T field) where T : class
	{
		T value = field;
		field = null;
		(value as IDisposable)?.Dispose();
	}
}
