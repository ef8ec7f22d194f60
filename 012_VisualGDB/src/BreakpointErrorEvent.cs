/*
 * Wraps an error breakpoint in a debug event that reports IDebugBreakpointErrorEvent2 as its
 * interface, so the receiver can get the breakpoint back through GetErrorBreakpoint. The base
 * event is created with a null program.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using VisualGDBExtensibility;
using System.Diagnostics.CodeAnalysis;
using GalleRio;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;

class BreakpointErrorEvent : CreateDebugEvent, IDebugBreakpointErrorEvent2
{
	IDebugErrorBreakpoint2 m_ErrorBP;

	public BreakpointErrorEvent(IDebugErrorBreakpoint2 errorBP) : base(null)
	{
		m_ErrorBP = errorBP;
	}

	public override Type EventInterface
	{
		get
		{
			return typeof(IDebugBreakpointErrorEvent2);
		}
	}

	public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 ppErrorBP)
	{
		ppErrorBP = m_ErrorBP;
		return VSConstants.S_OK;
	}
}
