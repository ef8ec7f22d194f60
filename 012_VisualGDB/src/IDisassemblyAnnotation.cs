/// <summary>
/// An annotation shown between disassembly lines; its height is reserved in the view.
/// </summary>
public interface IDisassemblyAnnotation
{
	/// <summary>Height of the annotation in pixels.</summary>
	double GetHeight();
}
