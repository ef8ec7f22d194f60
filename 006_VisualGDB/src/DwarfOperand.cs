/// <summary>
/// Two operand forms nest in an abstract base: a register with an optional offset, and a memory
/// cell addressed by a base register plus an offset. Register 3 prints as "r3", or as "r3 + 8" once
/// Offset is set to 8, since the constructor leaves Offset at 0; the memory form prints "*(r3+8)".
/// </summary>
public abstract  class DwarfOperand
{
	public class RegisterLocation : DwarfOperand
	{
		public int RegisterNumber;
		public int Offset;

		public RegisterLocation(int ID)
		{
			RegisterNumber = ID;
		}

		public override string ToString()
		{
			if (Offset != 0)
				return string.Format("r{0} + {1}", RegisterNumber, Offset);
			return string.Format("r{0}", RegisterNumber);
		}
	}

	public class MemoryLocation : DwarfOperand
	{
		public int BaseRegister;
		public int Offset;
		public MemoryLocation(int baseRegister, int offset)
		{
			BaseRegister = baseRegister;
			Offset = offset;
		}

		public override string ToString()
		{
			return string.Format("*(r{0}+{1})", BaseRegister, Offset);
		}
	}
}
