/// <summary>
/// One disassembled instruction as a thread plugin sees it: its address and its text.
/// </summary>
public struct SimpleInstruction
{
	public ulong Address;
	public string Text;

	public override string ToString() => string.Format("0x{0:x}: {1}", Address, Text);
}
