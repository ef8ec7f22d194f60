using System.Xml;
using MeldeTia;

/// <summary>
/// Rules for stepping into a specific call: templates that pick the call instructions out of a
/// function's disassembly and name each one in the list of code paths offered to the user.
/// </summary>
public class StepIntoSpecificRules
{
	public CallInstructionTemplate[] CallInstructionTemplates;

	/// <summary>
	/// A pattern for one kind of call instruction. In LabelFormat, {0} is the instruction address
	/// and {1}, {2}... are the match groups from group 0 on. IsCallSite marks the code path as the
	/// call instruction itself.
	/// </summary>
	public class CallInstructionTemplate : SerializableRegex
	{
		public string LabelFormat;
		public bool IsCallSite;

		public override void ReadXml(XmlReader reader)
		{
			// Attributes must be read before the base consumes the element.
			LabelFormat = reader.GetAttribute("LabelFormat");
			string isCallSite = reader.GetAttribute("IsCallSite");
			IsCallSite = !string.IsNullOrEmpty(isCallSite) && XmlConvert.ToBoolean(isCallSite);
			base.ReadXml(reader);
		}
	}
}
