/// <summary>
/// Base of a parameter help session: the overloads shown for a call and where the call is.
/// </summary>
public abstract class SignatureHelpBase
{
	public readonly ArgumentHintResult.Entry[] Signatures;
	public readonly int CurrentParameter;
	/// <summary>The text of the line the call is on.</summary>
	public readonly string Text;
	/// <summary>The change number of the buffer the help was computed for.</summary>
	public readonly int ChangeNumber;
	/// <summary>The position (offset) of the call's opening parenthesis.</summary>
	public readonly int Position;

	protected SignatureHelpBase(MethodTipInfo tip, string text, int changeNumber, int position)
	{
		Signatures = tip?.Methods;
		CurrentParameter = tip?.CurrentParameter ?? 0;
		Text = text;
		ChangeNumber = changeNumber;
		Position = position;
	}
}
