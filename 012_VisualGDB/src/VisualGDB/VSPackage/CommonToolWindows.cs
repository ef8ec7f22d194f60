/*
 * Declares concrete tool windows. Each is a parameterless class with a fixed Guid that chooses a
 * control type, an icon and an initial caption for one of the generic hosts. ActivatedToolWindow
 * subclasses construct their control with new(), while FactoryToolWindow subclasses pass a lambda,
 * and controls that need colors, images or memory settings receive the shared AdvancedControlHost.
 * GDBSessionToolWindow also gets Escape handling. The memory window reads its instance number from
 * the frame on first show, numbers its caption and attaches a memory accessor from the active
 * debug session.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using GalleRio.GUI;
using VisualGDB.VSPackage;
using VelmeNex.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF;

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// The Guid identifies the window type; classes that share a control type, such as the console
	/// windows, are told apart only by Guid and caption.
	/// </summary>
	[System.Runtime.InteropServices.Guid("FE0FE893-7BF1-4D27-83D8-472F8870102D")]
	public class GDBSessionToolWindow : EscapeAwareToolWindow<GDBSessionToolControl>
	{
		public GDBSessionToolWindow()
			: base(() => new GDBSessionToolControl(), ToolWindowIcon.MicorocontrollerBlue, "GDB Session")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("087F2BA3-5C8A-46E6-8007-C624FC93501F")]
	public class ProgramConsoleToolWindow : ActivatedToolWindow<ConsoleToolControl>
	{
		public ProgramConsoleToolWindow()
			: base(ToolWindowIcon.ProgramOutput, "VisualKernel Program Console")
		{

		}
	}

	[System.Runtime.InteropServices.Guid("E902BB75-A8F1-46AD-B427-B47729051D05")]
	public class VirtualGDBOutputToolWindow : ActivatedToolWindow<ConsoleToolControl>
	{
		public VirtualGDBOutputToolWindow()
			: base(ToolWindowIcon.ProgramOutput, "Inline GDB Output")
		{

		}
	}

	[System.Runtime.InteropServices.Guid("BDC97862-DF28-4BB9-8B6A-A60EA1CD3879")]
	public class CombinedConsoleToolWindow : FactoryToolWindow<CombinedOutputToolControl>
	{
		public CombinedConsoleToolWindow()
			: base(() => new CombinedOutputToolControl(), ToolWindowIcon.ProgramOutput, "VisualKernel Output")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("7D026967-EACC-49FC-9BCE-86B2E4A4748A")]
	public class SSHChannelToolWindow : ActivatedToolWindow<SshChannelToolControl>
	{
		public SSHChannelToolWindow()
			: base(ToolWindowIcon.ProgramOutput, "SSH Console")
		{

		}
	}

	[System.Runtime.InteropServices.Guid("A0E3252C-75B8-414F-908D-5DAF6EADC15F")]
	public class GDBServerConsoleToolWindow : ActivatedToolWindow<ConsoleToolControl>
	{
		public GDBServerConsoleToolWindow()
			: base(ToolWindowIcon.ProgramOutput, "GDBServer Console")
		{

		}
	}

	[System.Runtime.InteropServices.Guid("D1684305-241C-47DE-9C57-E892B1CB369C")]
	public class DiagnosticsToolWindow : FactoryToolWindow<DiagnosticsToolControl>
	{
		public DiagnosticsToolWindow()
			: base(() => new DiagnosticsToolControl(), ToolWindowIcon.MicorocontrollerBlue, "VisualKernel diagnostics")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("71D3A64C-041E-494A-A5ED-C7D0113B92D8")]
	public class FindSymbolResultsToolWindow : FactoryToolWindow<AlviVia.SymbolFindResultsWPFControl>
	{
		public FindSymbolResultsToolWindow()
			: base(() => new AlviVia.SymbolFindResultsWPFControl(AdvancedControlHost.Instance), ToolWindowIcon.FindSymbolResults, "Find Symbol Results [Clang]")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("7CDB114F-A8CC-43B4-959E-9D29FCF189A4")]
	public class CppEngineStatusToolWindow : FactoryToolWindow<ClangIntellISenseDiagnosticsToolControl>
	{
		public CppEngineStatusToolWindow()
			: base(() => new ClangIntellISenseDiagnosticsToolControl(AdvancedControlHost.Instance), 
				  ToolWindowIcon.MicorocontrollerBlue, "VisualKernel IntelliSense Diagnostics Console")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("6DC50E8F-74F6-429B-AB19-76B4DEDF8137")]
	public class AdvancedMemoryToolWindow : FactoryToolWindow<AlviVia.AdvancedMemoryToolControl>
	{

		/// <summary>
		/// Prefix for the caption; OnShow appends the instance number.
		/// </summary>
		const string TextPrefix="Memory";

		public AdvancedMemoryToolWindow()
			: base(() => new AlviVia.AdvancedMemoryToolControl(AdvancedControlHost.Instance), ToolWindowIcon.AdvancedMemory, "Memory")
		{
		}

		/// <summary>
		/// Set once the instance number has been read, so later shows neither rename nor reattach.
		/// </summary>
		bool _InstanceQueried;
		public override int OnShow(int fShow)
		{
			// Any failure is ignored and the window still shows; if the property read failed, the
			// flag stays false and the next show tries again.
			try
			{
				if (!_InstanceQueried)
				{
					IVsWindowFrame f = (IVsWindowFrame)Frame;
					object val;
					f.GetProperty((int)__VSFPROPID.VSFPROPID_MultiInstanceToolNum, out val);
					if (val is UInt32)
					{
						// One is added to the frame's number, so a value of 0 yields "Memory 1"
						// and a value of 2 yields "Memory 3".
						Caption = TextPrefix+" " + ((UInt32)val + 1);
						_InstanceQueried = true;
						// GetControl(true) builds the control if needed; an accessor is attached
						// only when none is present, and null is passed if there is no add-in,
						// session or debug engine.
						if(GetControl(true).HasAccessor == false)
							GetControl(true).AttachMemoryAccessor((int)(uint)val, ServiceLocator.Instance.GetAddIn()?.GetActiveSession()?.DebugEngine?.GetMemoryAccessor());
					}
				}
			}
			catch { }
			return base.OnShow(fShow);
		}
	}

	[System.Runtime.InteropServices.Guid("6F450C34-D34B-4DCF-8F6A-7651DF65ACA4")]
	public class PreprocessorLensToolWindow : ActivatedToolWindow<PreprocessorLensToolControl>
	{
		public PreprocessorLensToolWindow()
			: base(ToolWindowIcon.PreprocessorLens, "Preprocessor Lens")
		{
		}
	}
}
