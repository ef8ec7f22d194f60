/// <summary>
/// A module loaded into the target kernel: ModuleAddress is its struct module, Address and Length
/// its core area; Sections are filled in when their load addresses are queried.
/// </summary>
public class KernelModuleInfo
{
	public string Name;
	public string FileName;
	public string Section;
	public ulong ModuleAddress;
	public ulong Address;
	public ulong Length;
	public NamedAddress[] SectionAddresses;
	public NamedAddress[] Sections;
}
