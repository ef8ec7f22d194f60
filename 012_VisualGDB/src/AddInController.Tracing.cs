using System;
using System.Collections.Generic;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

internal partial class AddInController
{
	internal partial class TracingHost
	{
		readonly TraceViewProcessor _GUIProcessor = new TraceViewProcessor();

		/// <summary>Connects the trace data view windows to the views of the trace being viewed.</summary>
		public TraceViewProcessor GUIProcessor => _GUIProcessor;

		/// <summary>
		/// Keeps the trace data view windows showing their views: each window subscribes with the
		/// persistent ID of its view, and is handed that view of the trace viewing session now
		/// and again whenever another viewing session is attached (none: the window is cleared).
		/// </summary>
		internal class TraceViewProcessor
		{
			readonly object _Lock = new object();
			readonly List<Subscription> _Subscriptions = new List<Subscription>();
			ITraceViewingSession _Session;

			/// <summary>The trace viewing session whose views are shown, or null.</summary>
			public ITraceViewingSession Session
			{
				get { lock (_Lock) return _Session; }
			}

			/// <summary>
			/// Makes the session the one whose views the subscribed windows show (null detaches),
			/// and hands each window its view of the new session on the main thread, where the
			/// windows' controllers live.
			/// </summary>
			public void AttachViewingSession(ITraceViewingSession session)
			{
				Subscription[] subscriptions;
				lock (_Lock)
				{
					_Session = session;
					subscriptions = _Subscriptions.ToArray();
				}

				ServiceLocator.InvokeOnMainThread(() =>
				{
					foreach (var s in subscriptions)
						s.Update(session);
				});
			}

			/// <summary>
			/// Shows the view with the given persistent ID in the controller from now on; disposing
			/// the result stops it and clears the controller's data.
			/// </summary>
			public IDisposable SubscribeToTracePoints(string viewID, TraceDataViewToolControl.ControllerImpl controller)
			{
				if (controller == null)
					throw new ArgumentNullException(nameof(controller));

				var subscription = new Subscription(this, viewID, controller);
				ITraceViewingSession session;
				lock (_Lock)
				{
					_Subscriptions.Add(subscription);
					session = _Session;
				}

				subscription.Update(session);
				return subscription;
			}

			void Remove(Subscription subscription)
			{
				lock (_Lock)
					_Subscriptions.Remove(subscription);
			}

			class Subscription : IDisposable
			{
				readonly TraceViewProcessor _Owner;
				readonly string _ViewID;
				readonly TraceDataViewToolControl.ControllerImpl _Controller;
				bool _Disposed;

				public Subscription(TraceViewProcessor owner, string viewID, TraceDataViewToolControl.ControllerImpl controller)
				{
					_Owner = owner;
					_ViewID = viewID;
					_Controller = controller;
				}

				public void Update(ITraceViewingSession session)
				{
					if (_Disposed)
						return;
					ITraceIndexCollection view = null;
					if (session?.ViewManager != null && !string.IsNullOrEmpty(_ViewID))
						view = session.ViewManager.LocateViewByUniqueID(_ViewID);
					_Controller.Data = view;
				}

				public void Dispose()
				{
					if (_Disposed)
						return;
					_Disposed = true;
					_Owner.Remove(this);
					_Controller.Data = null;
				}
			}
		}
	}
}
