namespace VisualGDB
{
	/// <summary>
	/// The group a window's place is stored in, which also says what is remembered: Collapsed
	/// windows get back their position only, all others their position and size.
	/// </summary>
	public enum WindowLocationKeys
	{
		Default,
		SizeAndPosition,
		Collapsed,
		ConfigurationWindowKey,
		VMSettings,
		VisualKernel,
	}
}
