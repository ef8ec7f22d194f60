/// <summary>
/// Debug event announcing that a debug engine was created. It is tied to no program (the base gets
/// null) and returns the engine passed in, with 0 (S_OK).
/// </summary>
internal class EngineCreateEvent : EventBase, Microsoft.VisualStudio.Debugger.Interop.IDebugEngineCreateEvent2
{
	private Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 engine;

	public EngineCreateEvent(Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 pEngine): base(null)
	{
		engine = pEngine;
	}

	public int GetEngine(out Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 pEngine)
	{
		pEngine = engine;
		return 0;
	}

	public override System.Type EventType
	{
		get { return typeof(Microsoft.VisualStudio.Debugger.Interop.IDebugEngineCreateEvent2); }
	}
}
