using VisualTTY.Backend;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Asks the user about a host key the way PuTTY does: whether to trust the key of a host that
	/// was not connected to before.
	/// </summary>
	public static class PuttyWrapper
	{
		/// <summary>Shows the session initiator's question; true when the user trusts the key.</summary>
		public static bool AskUserForHostKey(BackgroundSessionInitiator sender, BackgroundSessionInitiator.RequestType requestType, string text)
		{
			bool trusted = false;
			var dispatcher = System.Windows.Application.Current?.Dispatcher;
			if (dispatcher != null && !dispatcher.CheckAccess())
				dispatcher.Invoke(new System.Action(() => trusted = MessageBoxes.AskWarn(text)));
			else
				trusted = MessageBoxes.AskWarn(text);
			return trusted;
		}
	}
}
