namespace VisualGDB.Backend.ProjectLoadChecks
{
	/// <summary>
	/// The answer to a two-button repair prompt: IsChosen when the user took the first button.
	/// </summary>
	public class PromptAnswer
	{
		public readonly bool IsChosen;

		public PromptAnswer(bool isChosen)
		{
			IsChosen = isChosen;
		}
	}
}
