namespace VisualTTY
{
	/// <summary>
	/// How the remote login shell sets an environment variable: "export NAME=value" in
	/// Bourne-style shells, "setenv NAME value" in csh-style ones.
	/// </summary>
	public enum SetenvSyntaxType
	{
		Export,
		Setenv,
	}
}
