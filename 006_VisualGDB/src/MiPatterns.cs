using MeldeTia;

/// <summary>
/// The patterns a debugger session reads the debugger's text output with. Made by
/// RegularExpressionCollection.BuildGDBSessionProfile.
/// </summary>
public class MiPatterns
{
	/// <summary>LLDB disassembly symbol header ("a.out`main:"); group 1 is the symbol.</summary>
	public SerializableRegex a;
	/// <summary>A line of x/i output ("=> 0x401126 &lt;main+4&gt;:\tmov ..."); groups: 2 address, 3 &lt;symbol+offset&gt;, 4 instruction.</summary>
	public SerializableRegex b;
	/// <summary>-gdb-version banner without a vendor part ("GNU gdb 6.8"); group 2 is the version.</summary>
	public SerializableRegex c;
	/// <summary>Console line naming the thread its output belongs to; group 2 is the thread.</summary>
	public SerializableRegex d;
	/// <summary>-gdb-version banner ("GNU gdb (GDB) 12.1"); group 2 is the version.</summary>
	public SerializableRegex e;
	/// <summary>A line of LLDB disassembly ("-&gt; 0x100000f30 &lt;+4&gt;: movq ..."); groups: 2 address, 3 offset, 4 instruction.</summary>
	public SerializableRegex f;
	/// <summary>LLDB "version" output; groups 1, 2 and 3 are the version numbers.</summary>
	public SerializableRegex g;
}
