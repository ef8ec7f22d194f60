using System;
using System.Threading;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	/// <summary>
	/// A Live Watch group node whose children take long to list (e.g. the members of a large
	/// structure of another node): they are listed once, on a worker thread, and ChildrenLoaded
	/// tells the tree to show them. Owner is the node the group belongs to.
	/// </summary>
	public class DynamicChildGroup : ILiveWatchNode
	{
		readonly Func<ILiveWatchNode[]> _LoadChildren;
		readonly object _Lock = new object();
		ILiveWatchNode[] _Children;
		Exception _LoadError;
		bool _LoadStarted;

		public DynamicChildGroup(ILiveWatchNode owner, string uniqueID, string name, Func<ILiveWatchNode[]> loadChildren)
		{
			Owner = owner;
			UniqueID = uniqueID;
			Name = name;
			_LoadChildren = loadChildren ?? throw new ArgumentNullException(nameof(loadChildren));
		}

		public ILiveWatchNode Owner { get; }
		public string UniqueID { get; }
		public string Name { get; }
		public string RawType => null;
		public LiveWatchCapabilities Capabilities => LiveWatchCapabilities.CanHaveChildren;
		public LiveWatchPhysicalLocation Location => Owner?.Location ?? default(LiveWatchPhysicalLocation);

		/// <summary>
		/// Raised once the children have been listed (or the listing failed).
		/// </summary>
		public event EventHandler ChildrenLoaded;

		/// <summary>
		/// True while the children are still being listed: the first call starts the listing and
		/// ChildrenLoaded is raised when it ends. False once they are there.
		/// </summary>
		public bool WaitForChildren()
		{
			lock (_Lock)
			{
				if (_Children != null || _LoadError != null)
					return false;
				if (_LoadStarted)
					return true;
				_LoadStarted = true;
			}

			ThreadPool.QueueUserWorkItem(_ => LoadChildren());
			return true;
		}

		void LoadChildren()
		{
			ILiveWatchNode[] children = null;
			Exception error = null;
			try
			{
				children = _LoadChildren() ?? new ILiveWatchNode[0];
			}
			catch (Exception ex)
			{
				error = ex;
			}

			lock (_Lock)
			{
				_Children = children;
				_LoadError = error;
			}

			ChildrenLoaded?.Invoke(this, EventArgs.Empty);
		}

		public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason)
		{
			lock (_Lock)
			{
				if (_LoadError != null)
					return new ILiveWatchNode[] { new ErrorLiveWatchNode(UniqueID + "[error]", "[error]", _LoadError) };
				return _Children;
			}
		}

		public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
		{
			return new LiveWatchNodeState();
		}

		public void SetValueAsString(string newValue)
		{
			throw new InvalidOperationException(Name + " is a group and has no value");
		}

		public void SetSuspendState(LiveWatchNodeSuspendState state)
		{
		}

		/// <summary>
		/// The listed children belong to the tree nodes made for them, which dispose them.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
