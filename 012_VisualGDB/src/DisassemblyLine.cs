/// <summary>
/// One instruction of a disassembly stream as the disassembly provider reads it for the IDE:
/// only the fields that were asked for are set (the others stay null or invalid).
/// </summary>
public class DisassemblyLine
{
	/// <summary>The source lines (0-based, inclusive) an instruction comes from; from and to are -1 when unknown.</summary>
	public struct LineRange
	{
		public int from;
		public int to;

		public LineRange(int from, int to)
		{
			this.from = from;
			this.to = to;
		}

		public bool isValid()
		{
			return from >= 0 && to >= from;
		}
	}

	public string address;
	public ulong? codeLocationId;
	public string opCode;
	public string operands;
	public string functionInfo;
	public byte[] codeBytes;
	public uint? instructionOffsetInFunction;
	public string sourceFileName;
	public LineRange lineRange = new LineRange(-1, -1);
	public GDBListAssemblyLines.DataFlags uFlags;

	public override string ToString()
	{
		return string.Format("{0}: {1} {2}", address, opCode, operands);
	}
}
