/// <summary>
/// Form deriving from BaseForm2 that adds no fields or behaviour.
/// </summary>
public class FrameworkDialog : BaseForm2
{
	public FrameworkDialog()
	{
	}
}
