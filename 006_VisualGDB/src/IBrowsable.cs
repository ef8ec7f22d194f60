/// <summary>
/// Marks a project tree node that shows a browse object (its properties) when it is selected; the
/// node builds that object itself.
/// </summary>
public interface IBrowsable
{
}
