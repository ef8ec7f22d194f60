/// <summary>
/// A command that follows an IDE UI context: d_2 is set when the context becomes active or
/// inactive.
/// </summary>
internal interface UiContextListener
{
	bool d_2 { get; set; }
}
