/// <summary>
/// Flag that, when set, makes ThrowIfNonEditable throw a BuildFrameworkEditException carrying this
/// flag and the given description.
/// </summary>
public struct NonEditableFlag
{
	public bool IsNonEditable;
	public override string ToString()
	{
		return string.Format("[IsNonEditable = {0}]", IsNonEditable);
	}
	public void ThrowIfNonEditable(string errorDescrition)
	{
		if (IsNonEditable)
			throw new BuildFrameworkEditException(this, errorDescrition);
	}
}
