namespace GalleRio.CppEngine
{
	/// <summary>
	/// What the remote header locator found, with the text of the button that fetches the checked
	/// items.
	/// </summary>
	public class DiscoveredRemoteFilesSummary
	{
		public string ActionText { get; }
		public string Description { get; }
		public DiscoveredHeaderContainer[] DiscoveredItems { get; }

		public DiscoveredRemoteFilesSummary(string actionText, string description, DiscoveredHeaderContainer[] discoveredItems)
		{
			ActionText = actionText;
			Description = description;
			DiscoveredItems = discoveredItems;
		}
	}
}
