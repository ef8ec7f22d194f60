/*
 * Loads a native library by path and binds its exported functions to managed delegates; VixLibrary
 * binds a fixed set of VIX entry points in its constructor. VixHandle wraps an integer handle and
 * releases it through the library on Dispose. Handles from calls such as Connect go to
 * WaitForResult or WaitForCompletion, which block on the job and turn a nonzero error code into a
 * VixException with the library's error text. VirtualMachineConfigAction pairs a display title
 * with an action run against an IVirtualBoxHelp.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using VirtualMachineController.Interfaces;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

internal class NativeLibrary : IDisposable {
	private IntPtr Handle;
	[DllImport("kernel32.dll", SetLastError=true)]
	private extern static IntPtr LoadLibrary(string p);
	[DllImport("kernel32.dll", SetLastError=true)]
	private extern static void FreeLibrary(IntPtr p);
	[DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, SetLastError=true)]
	private extern static IntPtr GetProcAddress(IntPtr hModule, string procName);
	/// <summary>
	/// Zeroing Handle after freeing makes a second Dispose do nothing.
	/// </summary>
	public void Dispose() {
		if(Handle!=IntPtr.Zero)
			FreeLibrary(Handle);
		Handle=IntPtr.Zero;
	}
	public NativeLibrary(string filename) {
		// The existence check gives a readable IOException, while a failed load throws a
		// Win32Exception built from the last Windows error, which SetLastError=true keeps.
		if(!File.Exists(filename))
			throw new IOException(filename+" does not exist");
		Handle=LoadLibrary(filename);
		if(Handle==IntPtr.Zero)
			throw new Win32Exception();
	}
	/// <summary>
	/// Resolves the named export and wraps it as the delegate type given; that type must match the
	/// export's signature, and a missing export throws.
	/// </summary>
	public Type GetDelegate<Type>(string name) {
		var p=GetProcAddress(this.Handle, name);
		if(p==IntPtr.Zero) throw new Exception("Missing entry: "+name);
		else return (Type)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(Type));
	}
}
internal class VixLibrary : NativeLibrary {
	public readonly HostConnectDelegate HostConnect;
	public readonly JobWaitResultDelegate JobWaitResult;
	public readonly JobWaitDelegate JobWait;
	public readonly GetErrorTextDelegate GetErrorText;
	public readonly HandleReleaseDelegate ReleaseHandle;
	public readonly HandleReleaseDelegate DisconnectHost;
	public readonly OpenVmDelegate OpenVm;
	public readonly GetPropertiesDelegate GetProperties;
	public readonly PowerOnVmDelegate PowerOnVm;
	public readonly SuspendVmDelegate SuspendVm;
	/// <summary>
	/// Passed as firstPropertyID to the job wait in WaitForResult, so that its out parameter
	/// receives a handle.
	/// </summary>
	private const int JobResultHandleProperty=3010;
	public VixLibrary(string file):base(file) {
		HostConnect=GetDelegate<HostConnectDelegate>("VixHost_Connect");
		// JobWaitResult and JobWait bind the same VixJob_Wait export with two signatures: one asks
		// for a property and its out value, the other passes only the job and a zero.
		JobWaitResult=GetDelegate<JobWaitResultDelegate>("VixJob_Wait");
		JobWait=GetDelegate<JobWaitDelegate>("VixJob_Wait");
		GetErrorText=GetDelegate<GetErrorTextDelegate>("Vix_GetErrorText");
		ReleaseHandle=GetDelegate<HandleReleaseDelegate>("Vix_ReleaseHandle");
		DisconnectHost=GetDelegate<HandleReleaseDelegate>("VixHost_Disconnect");
		OpenVm=GetDelegate<OpenVmDelegate>("VixHost_OpenVM");
		GetProperties=GetDelegate<GetPropertiesDelegate>("Vix_GetProperties");
		PowerOnVm=GetDelegate<PowerOnVmDelegate>("VixVM_PowerOn");
		SuspendVm=GetDelegate<SuspendVmDelegate>("VixVM_Suspend");
	}

	public class VixHandle : IDisposable {
		private readonly VixLibrary _lib;
		private int _handle;
		public int Handle { get { return _handle; } private set { _handle=value; } }
		public VixHandle(VixLibrary lib, int handle) {
			_lib=lib;
			this.Handle=handle;
		}
		/// <summary>
		/// Releases through the owning library at most once, and a zero handle counts as already
		/// released.
		/// </summary>
		public void Dispose() {
			if(Handle!=0) {
				_lib.ReleaseHandle(Handle);
				Handle=0;
			}
		}
	}
	public VixHandle WaitForResult(VixHandle h) {
		// A zero handle means the call that should have started the job gave none.
		if(h.Handle==0) throw new Exception("Cannot start a VIX job");
		int resulthandle;
		var errid=this.JobWaitResult(h.Handle, JobResultHandleProperty, out resulthandle, 0);
		ThrowIfError(errid);
		// The caller owns the returned handle and must dispose it; the job handle h is not
		// released here.
		return new VixHandle(this, resulthandle);
	}
	public void ThrowIfError(long errid) {
		if(errid!=0) {
			// GetErrorText returns a pointer to an unmanaged ANSI string, which is copied into a
			// managed string before throwing.
			var errptr=GetErrorText(errid, IntPtr.Zero);
			var error=Marshal.PtrToStringAnsi(errptr);
			throw new VixException(error);
		}
	}
	public void WaitForCompletion(VixHandle h) {
		if(h.Handle==0) throw new Exception("Cannot start a VIX job");
		var errid=this.JobWait(h.Handle, 0);
		ThrowIfError(errid);
		return;
	}
	internal VixHandle Connect() {
		// Connects as service provider Workstation with an empty host name and credentials, port 0
		// and no callback, and wraps the result so it can be released.
		return new VixHandle(this, HostConnect(-1, ServiceProvider.Workstation, "", 0, "", "", default(HostOptions), 0, IntPtr.Zero, IntPtr.Zero));
	}
	public delegate int SuspendVmDelegate(int obj, CallOptions feature, IntPtr EventHandle, IntPtr Callback);
	public delegate int JobCallbackDelegate(int handle, CallOptions options, IntPtr eventInfo, IntPtr clientData);
	public delegate long JobWaitDelegate(int job, int timeout);
	public delegate IntPtr GetErrorTextDelegate(long error, IntPtr locale);
	public delegate int JobCompleteDelegate(int handle, CallOptions options, IntPtr eventInfo, IntPtr clientData);
	public delegate int PowerOnVmDelegate(int obj, CallOptions feature, int timeout, IntPtr EventHandle, IntPtr Callback);
	public enum HostOptions { Standard=0x4000 }
	public enum CallOptions { Secure=128, Quiet=512, Deferred=4096, None=0, Fast=4, }
	public delegate int HostConnectDelegate(int apiVersion, ServiceProvider hostType, [MarshalAs(UnmanagedType.LPStr)] string name, int port, [MarshalAs(UnmanagedType.LPStr)] string username, [MarshalAs(UnmanagedType.LPStr)] string password, HostOptions options, int timeout, IntPtr oParameter2, IntPtr Callback);
	public delegate long GetPropertiesDelegate(int firstPropertyToGet, int additional, out int RetvalHandle, int timeout);
	public delegate void HandleReleaseDelegate(int handle);
	public delegate long JobWaitResultDelegate(int job, int firstPropertyID, out int RetvalHandle, int timeout);
	public delegate int OpenVmDelegate(int hHost, [MarshalAs(UnmanagedType.LPStr)] string vmxFilePath, int timeout, int options, IntPtr propertyToSet, IntPtr callback);
	public enum ServiceProvider { Workstation=1, Player=2, Server=3, HostAgent=4, Fusion=10, ViServer=11, }
}
internal class VixException : Exception {
	public VixException(string msg):base(msg) { }
}
class VirtualMachineConfigAction:IVirtualMachineConfigAction {
	private readonly string _title;
	private Action<IVirtualBoxHelp> _action;
	public VirtualMachineConfigAction(string title, Action<IVirtualBoxHelp> action) { _title=title;_action=action; }
	public string Text { get { return _title; } }
	/// <summary>
	/// A null action makes Run do nothing.
	/// </summary>
	public void Run(IVirtualBoxHelp c) { _action?.Invoke(c); }
}
