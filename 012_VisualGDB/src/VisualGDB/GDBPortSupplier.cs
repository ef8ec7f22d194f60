using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
	/// <summary>
	/// The debug engine's port supplier: the IDE asks it for a port by name when the user types a
	/// connection in the Attach dialog or a launch names one. Names select the port kind: the test
	/// host port, a local gdb ("cygwin://", "mingw://" or a path to gdb), a remote one
	/// ("ssh://", "lxss://") or the custom port. Ports are kept by name, so asking again returns
	/// the same port.
	/// </summary>
	[ComVisible(true)]
	[Guid("3A8F7D21-6C45-4B9E-9E12-5D0C8B47A613")]
	public class GDBPortSupplier : ComHelperBase, IDebugPortSupplier2, IDebugPortSupplier3, IDebugPortSupplierDescription2
	{
		private readonly Dictionary<string, IDebugPort2> _Ports = new Dictionary<string, IDebugPort2>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The SSH sessions of the add-in, through which remote ports reach their hosts.</summary>
		public SessionNotifier DesignerInterface => (ServiceLocator.Instance as VisualKernelHost)?.SshSessions;

		private IDebugPort2 CreatePort(string name)
		{
			if (string.Equals(name, TestHostDebugPort.PortName, StringComparison.OrdinalIgnoreCase))
				return new TestHostDebugPort(this);
			if (string.IsNullOrEmpty(name) || string.Equals(name, "custom", StringComparison.OrdinalIgnoreCase))
				return CustomDebugPort.CreateCustom(this);
			return (IDebugPort2)LocalGdbPort.Create(this, name) ?? ProcessListEnumFactory.Create(this, name);
		}

		public int AddPort(IDebugPortRequest2 pRequest, out IDebugPort2 ppPort)
		{
			ppPort = null;
			try
			{
				if (pRequest.GetPortName(out string name) != AD7.S_OK)
					return AD7.E_FAIL;
				lock (_Ports)
				{
					if (!_Ports.TryGetValue(name ?? "", out ppPort))
					{
						ppPort = CreatePort(name);
						if (ppPort == null)
							return AD7.E_FAIL;
						_Ports[name ?? ""] = ppPort;
					}
				}
				return AD7.S_OK;
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(ex);
				return AD7.E_FAIL;
			}
		}

		public int CanAddPort()
		{
			return AD7.S_OK;
		}

		public int EnumPorts(out IEnumDebugPorts2 ppEnum)
		{
			IDebugPort2[] ports;
			lock (_Ports)
				ports = _Ports.Values.ToArray();
			ppEnum = new PortEnumerator(ports, 0);
			return AD7.S_OK;
		}

		public int GetPort(ref Guid guidPort, out IDebugPort2 ppPort)
		{
			var id = guidPort;
			lock (_Ports)
				ppPort = _Ports.Values.FirstOrDefault(p => p.GetPortId(out Guid portId) == AD7.S_OK && portId == id);
			return ppPort != null ? AD7.S_OK : AD7.E_FAIL;
		}

		public int GetPortSupplierId(out Guid pguidPortSupplier)
		{
			pguidPortSupplier = GetType().GUID;
			return AD7.S_OK;
		}

		public int GetPortSupplierName(out string pbstrName)
		{
			pbstrName = "GDB";
			return AD7.S_OK;
		}

		public int RemovePort(IDebugPort2 pPort)
		{
			lock (_Ports)
			{
				foreach (var kv in _Ports.Where(kv => kv.Value == pPort).ToList())
					_Ports.Remove(kv.Key);
			}
			return AD7.S_OK;
		}

		public int CanPersistPorts()
		{
			return AD7.S_FALSE;
		}

		public int EnumPersistedPorts(BSTR_ARRAY PortNames, out IEnumDebugPorts2 ppEnum)
		{
			ppEnum = null;
			return AD7.E_NOTIMPL;
		}

		public int GetDescription(enum_PORT_SUPPLIER_DESCRIPTION_FLAGS[] pdwFlags, out string pbstrText)
		{
			pbstrText = "Debugs programs with gdb, locally (\"cygwin://\", \"mingw://\" or the path to gdb.exe) or on a machine reached over SSH or WSL (\"ssh://user@host\", \"lxss://distribution\"); append \"@<PID>\" to attach to one process.";
			return AD7.S_OK;
		}

		/// <summary>COM enumerator over a snapshot of the ports.</summary>
		private class PortEnumerator : IEnumDebugPorts2
		{
			private readonly IDebugPort2[] _Items;
			private int _Position;

			public PortEnumerator(IDebugPort2[] items, int position)
			{
				_Items = items;
				_Position = position;
			}

			public int Next(uint celt, IDebugPort2[] rgelt, ref uint pceltFetched)
			{
				pceltFetched = 0;
				while (pceltFetched < celt && _Position < _Items.Length)
					rgelt[pceltFetched++] = _Items[_Position++];
				return pceltFetched == celt ? AD7.S_OK : AD7.S_FALSE;
			}

			public int Skip(uint celt)
			{
				int target = _Position + (int)celt;
				_Position = Math.Min(target, _Items.Length);
				return target <= _Items.Length ? AD7.S_OK : AD7.S_FALSE;
			}

			public int Reset()
			{
				_Position = 0;
				return AD7.S_OK;
			}

			public int Clone(out IEnumDebugPorts2 ppEnum)
			{
				ppEnum = new PortEnumerator(_Items, _Position);
				return AD7.S_OK;
			}

			public int GetCount(out uint pcelt)
			{
				pcelt = (uint)_Items.Length;
				return AD7.S_OK;
			}
		}
	}
}
