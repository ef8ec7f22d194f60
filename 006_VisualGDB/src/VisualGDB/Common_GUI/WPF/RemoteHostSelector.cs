namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Choice of a remote machine among the saved connections. The hosts of the Windows Forms
	/// pages (RemoteHostEditControl) take their list mode from it.
	/// </summary>
	public class RemoteHostSelector
	{
		public enum RemoteHostSelectorMode
		{
			/// <summary>Only saved remote machines are offered.</summary>
			Normal,
			/// <summary>The local computer is offered first, then the saved remote machines.</summary>
			NormalWithLocalHost,
		}
	}
}
