/// <summary>
/// A source file that a generator adds to a target: its name and its file type.
/// </summary>
public class GeneratorSourceFile
{
	public string FileName;
	public string Type;

	public override string ToString() => FileName;
}
