using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.OLE.Interop;

/// <summary>
/// How a port tells the debugger about the processes and programs on it: the debugger subscribes
/// to the port's IDebugPortEvents2 connection point, and SendEvent hands each event (process and
/// program creation, destruction...) to every subscriber.
/// </summary>
abstract partial class GdbPortBase : IConnectionPointContainer
{
	/// <summary>The COM results of the connection point calls (olectl.h).</summary>
	const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
	const int CONNECT_E_CANNOTCONNECT = unchecked((int)0x80040202);

	PortEventsConnectionPoint _PortEvents;

	PortEventsConnectionPoint PortEvents
	{
		get
		{
			lock (this)
				return _PortEvents ?? (_PortEvents = new PortEventsConnectionPoint(this));
		}
	}

	/// <summary>
	/// Sends the event to every IDebugPortEvents2 subscriber of the port, as raised by the program
	/// of the process on the given port. A subscriber that fails does not stop the others.
	/// </summary>
	public void SendEvent(DebugEventBase debugEvent, IDebugPort2 port, IDebugProcess2 process, IDebugProgram2 program)
	{
		if (debugEvent == null)
			throw new ArgumentNullException(nameof(debugEvent));
		Guid iid = debugEvent.EventInterface.GUID;
		foreach (var sink in PortEvents.GetSinks())
		{
			try
			{
				sink.Event(null, port, process, program, debugEvent, ref iid);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.LogException(ex, "failed to deliver a debug port event");
			}
		}
	}

	void IConnectionPointContainer.EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
	{
		// Only FindConnectionPoint is offered; enumerating the points is not supported.
		ppEnum = null;
		Marshal.ThrowExceptionForHR(VSConstants.E_NOTIMPL);
	}

	void IConnectionPointContainer.FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
	{
		if (riid == typeof(IDebugPortEvents2).GUID)
		{
			ppCP = PortEvents;
			return;
		}
		ppCP = null;
		Marshal.ThrowExceptionForHR(CONNECT_E_NOCONNECTION);
	}

	/// <summary>The port's IDebugPortEvents2 connection point: the subscribers by cookie.</summary>
	class PortEventsConnectionPoint : IConnectionPoint
	{
		readonly GdbPortBase _Owner;
		readonly Dictionary<uint, IDebugPortEvents2> _Sinks = new Dictionary<uint, IDebugPortEvents2>();
		uint _NextCookie = 1;

		public PortEventsConnectionPoint(GdbPortBase owner)
		{
			_Owner = owner;
		}

		public IDebugPortEvents2[] GetSinks()
		{
			lock (_Sinks)
			{
				var result = new IDebugPortEvents2[_Sinks.Count];
				_Sinks.Values.CopyTo(result, 0);
				return result;
			}
		}

		public void GetConnectionInterface(out Guid pIID)
		{
			pIID = typeof(IDebugPortEvents2).GUID;
		}

		public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
		{
			ppCPC = _Owner;
		}

		public void Advise(object pUnkSink, out uint pdwCookie)
		{
			var sink = pUnkSink as IDebugPortEvents2;
			if (sink == null)
			{
				pdwCookie = 0;
				Marshal.ThrowExceptionForHR(CONNECT_E_CANNOTCONNECT);
				return;
			}
			lock (_Sinks)
			{
				pdwCookie = _NextCookie++;
				_Sinks[pdwCookie] = sink;
			}
		}

		public void Unadvise(uint dwCookie)
		{
			lock (_Sinks)
			{
				if (!_Sinks.Remove(dwCookie))
					Marshal.ThrowExceptionForHR(CONNECT_E_NOCONNECTION);
			}
		}

		public void EnumConnections(out IEnumConnections ppEnum)
		{
			ppEnum = null;
			Marshal.ThrowExceptionForHR(VSConstants.E_NOTIMPL);
		}
	}
}
