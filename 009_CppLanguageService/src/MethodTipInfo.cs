using System;

/// <summary>
/// The overloads to show in a method tip (parameter help) for a call being typed.
/// </summary>
[Serializable]
public class MethodTipInfo
{
	public ArgumentHintResult.Entry[] Methods;
	/// <summary>The index of the parameter the caret is in.</summary>
	public int CurrentParameter;
}
