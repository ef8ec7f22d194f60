/*
 * Runs a GDB session against Valgrind using memcheck, DRD, helgrind or a custom tool, with
 * command-line options chosen by the settings type. Raw GDB output is buffered and cut into
 * reports at each Valgrind error marker, then queued behind a semaphore. When the target stops on
 * SIGTRAP, the newest report is attached to the stop event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using VisualGDB.Backend.Subsystems.Debugging;

class ValgrindAnalyzerSession: c41
{
	/// <summary>
	/// Stays set once signalled, since nothing here resets it, so later WaitUntilReady calls return
	/// at once.
	/// </summary>
	readonly ManualResetEvent stopEvent;
	readonly StringBuilder outputBuffer;
	readonly Queue<string> pendingLines;
	readonly Semaphore lineSignal;
	readonly RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings settings;
	readonly string toolArguments;

	public ValgrindAnalyzerSession(ProjectContext4 parent, RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings da): base(parent) 
	{
		stopEvent = new ManualResetEvent(false);
		outputBuffer = new StringBuilder();
		pendingLines = new Queue<string>();
		lineSignal = new Semaphore(0, Int32.MaxValue);

		settings = da;
		// For example, memcheck settings with LeakCheckMode "full" and ExtraArguments "-v" produce
		// "--tool=memcheck --leak-check=full -v".
		if(da is RemoteDebugSubsystemSettings.MemcheckSettings)
			toolArguments = "--tool=memcheck --leak-check=" + ((RemoteDebugSubsystemSettings.MemcheckSettings)da).LeakCheckMode + " " + da.ExtraArguments;
		else if(da is RemoteDebugSubsystemSettings.CustomAnalyzerSettings)
			toolArguments = da.ExtraArguments;
		else if(da is RemoteDebugSubsystemSettings.DRDSettings)
			toolArguments = "--tool=drd " + da.ExtraArguments;
		else if(da is RemoteDebugSubsystemSettings.HelgrindSettings)
			toolArguments = "--tool=helgrind " + da.ExtraArguments;
		else throw new Exception("Unsupported Linux dynamic analyzer");
	}
	
	protected override int GdbPort
	{
		get { return settings.GDBPort; }
	}
	
	protected override string ValgrindOptions
	{
		get { return toolArguments; }
	}

	public override void SubscribeEvents(GdbSession controller, DebugContext context)
	{
		base.SubscribeEvents(controller, context);
		((GdbSession)controller).g1 += OnGDBForegroundCommand;
		((GdbSession)controller).q += OnGDBOutput;
		bmu.e += HandleRawGdbOutput;
	}

	void OnGDBOutput(GdbSession c, p81 a)
	{
		if(a.f == GDBController.KnownStopReason.SignalReceived)
			if(a.c?.c("signal-name")?.c() == "SIGTRAP")
			{
				// Waits at most 500 ms. If no report arrives, the stop event keeps its original
				// text.
				string report = WaitForOutput(500);
				if(report != null) 
					a.e = report;
			}
	}

	public string WaitForOutput(int defaultTimeout)
	{
		do
		{
			lock(pendingLines) 
			{
				// Only the newest report is kept. The semaphore may still hold counts for dropped
				// reports, so later waits can wake with an empty queue and simply wait again.
				while(pendingLines.Count > 1) 
					pendingLines.Dequeue();
				
				if(pendingLines.Count > 0)
					return pendingLines.Dequeue();
			}
		} while(lineSignal.WaitOne(defaultTimeout));
		
		return null;
	}

	void HandleRawGdbOutput(string data, ReceiveSource s)
	{
		try 
		{
			outputBuffer.Append(data);
			for(;;)
			{
				string t = outputBuffer.ToString();
				int idx = t.IndexOf("(action on error) vgdb me ... \r\n");
				if(idx == -1)
					break;
				
				// Consumes the text up to and including the marker. Any partial report after it
				// stays buffered for the next chunk.
				outputBuffer.Remove(0, idx + "(action on error) vgdb me ... \r\n".Length);
				string[] lines = t.Substring(0, idx).Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
				
				StringBuilder sb = new StringBuilder();
				
				foreach(string l0 in lines)
				{
					string l = l0.Trim();
					// Strips a leading "==pid==" prefix. For example, "==123== Continuing ..."
					// becomes " Continuing ..." and is then dropped by the check below.
					if(l.StartsWith("=="))
					{
						idx = l.IndexOf("==", 2);
						if(idx != -1)
							l = l.Substring(idx + 2);
					}
					
					if(l == "" || l.StartsWith(" Continuing "))
						continue;
					
					sb.AppendLine(l);
				}
				
				lock(pendingLines)
				{
					pendingLines.Enqueue(sb.ToString());
				}
				
				// Released after the report is queued, so a woken WaitForOutput finds it.
				lineSignal.Release();
			}
			
		}
		catch {}
	}
	
	protected override void ReleaseWaiters()
	{
		stopEvent.Set();
		base.ReleaseWaiters();
	}
	
	protected override void WaitUntilReady()
	{
		stopEvent.WaitOne();
	}
	
	void OnGDBForegroundCommand(GdbSession sd)
	{
		stopEvent.Set();
	}
}
