namespace VisualGDB.Backend.JalsaVio.CodeJumps
{
	/// <summary>
	/// What a code-jump search shows while it runs: a title, a line of detail and how far it got.
	/// </summary>
	public class ProgressRecord
	{
		public string Title { get; }
		public string Text { get; }
		/// <summary>Between 0 and 1, or -1 when the amount of work left is unknown.</summary>
		public double Fraction { get; }
		public bool IsIndeterminate => Fraction < 0;

		public ProgressRecord(string title, string text, double fraction)
		{
			Title = title;
			Text = text;
			Fraction = fraction;
		}
	}
}
