using Microsoft.VisualBasic;

namespace SmarTTY.GUI
{
	/// <summary>Asks the user for the credentials of an HTTP proxy.</summary>
	public static class QueryHTTPProxyAuthDialog
	{
		/// <summary>
		/// Asks for "user:password" for the proxy (starting from the refused ones); false, with auth
		/// left as it was, when the user cancels or enters nothing.
		/// </summary>
		public static bool QueryCredentials(string realm, ref string auth)
		{
			string current = auth ?? "";
			string entered = null;
			var dispatcher = System.Windows.Application.Current?.Dispatcher;
			System.Action ask = () => entered = Interaction.InputBox("The proxy server " + realm + " requires authentication.\nPlease enter the credentials as user:password.", "Proxy Authentication", current);
			if (dispatcher != null && !dispatcher.CheckAccess())
				dispatcher.Invoke(ask);
			else
				ask();
			if (string.IsNullOrEmpty(entered))
				return false;
			auth = entered;
			return true;
		}
	}
}
