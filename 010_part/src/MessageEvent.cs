/// <summary>
/// Debug event that delivers a text message for a program to the debugger's output.
/// </summary>
internal class MessageEvent : EventBase, Microsoft.VisualStudio.Debugger.Interop.IDebugMessageEvent2
{
	private string message;

	public MessageEvent(Microsoft.VisualStudio.Debugger.Interop.IDebugProgram2 program): base(program)
	{
	}

	public override System.Type EventType
	{
		get { return typeof(Microsoft.VisualStudio.Debugger.Interop.IDebugMessageEvent2); }
	}

	public int GetMessage(Microsoft.VisualStudio.Debugger.Interop.enum_MESSAGETYPE[] pMessageType, out string content, out uint messageFlags, out string associatedWord, out uint reserved)
	{
		// The message is always reported as an output string, and the flags, associated word and
		// reserved values are zeroed. pMessageType must have at least one element.
		pMessageType[0] = Microsoft.VisualStudio.Debugger.Interop.enum_MESSAGETYPE.MT_OUTPUTSTRING;
		content = this.message;
		messageFlags = 0;
		associatedWord = null;
		reserved = 0;
		return 0;
	}

	public int SetResponse(uint response)
	{
		// Any response is accepted and ignored.
		return 0;
	}
}
