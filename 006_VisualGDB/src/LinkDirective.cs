using System.Linq;

/// <summary>
/// One statement of a CMake target (such as "target_compile_definitions(name PRIVATE ...)")
/// seen as a single ';'-separated string, the way CMake lists are written; setting Value
/// rewrites the statement's arguments, creating the statement when it is missing.
/// </summary>
internal class LinkDirective
{
	readonly CompilerOption _Option;

	public LinkDirective(CompilerOption option)
	{
		_Option = option;
	}

	public string Value
	{
		get
		{
			var value = _Option.Value;
			if (value is string[] list)
				return string.Join(";", list);
			return value?.ToString() ?? "";
		}
		set
		{
			_Option.Value = (value ?? "").Split(';').Where(v => v != "").ToArray();
		}
	}
}
