using System;
using System.Collections.Generic;

/// <summary>
/// The lifetime of the add-in's objects (the kernel host's Lifetime): a scope starts inactive,
/// is activated (x) once the add-in's second level of initialization is done, and disposing it
/// disposes the scopes created under it, newest first. A scope created with a parent is disposed
/// together with it.
/// </summary>
internal class ResourceScope : IDisposable
{
	private readonly ResourceScope _Parent;
	private readonly List<ResourceScope> _Children = new List<ResourceScope>();
	private bool _Disposed;

	public ResourceScope(bool active, ResourceScope parent)
	{
		IsActive = active;
		_Parent = parent;
		_Parent?.AddChild(this);
	}

	/// <summary>True once the scope was activated and until it is disposed.</summary>
	public bool IsActive { get; private set; }

	public bool IsDisposed => _Disposed;

	private void AddChild(ResourceScope child)
	{
		lock (_Children)
		{
			if (_Disposed)
				throw new ObjectDisposedException(nameof(ResourceScope));
			_Children.Add(child);
		}
	}

	private void RemoveChild(ResourceScope child)
	{
		lock (_Children)
			_Children.Remove(child);
	}

	/// <summary>Activates the scope (the add-in is fully initialized); a disposed scope cannot be activated again.</summary>
	public void Activate()
	{
		if (_Disposed)
			throw new ObjectDisposedException(nameof(ResourceScope));
		IsActive = true;
	}

	public void Dispose()
	{
		ResourceScope[] children;
		lock (_Children)
		{
			if (_Disposed)
				return;
			_Disposed = true;
			IsActive = false;
			children = _Children.ToArray();
			_Children.Clear();
		}
		for (int i = children.Length - 1; i >= 0; i--)
		{
			try
			{
				children[i].Dispose();
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.LogException(ex, "failed to dispose a nested scope");
			}
		}
		_Parent?.RemoveChild(this);
	}
}
