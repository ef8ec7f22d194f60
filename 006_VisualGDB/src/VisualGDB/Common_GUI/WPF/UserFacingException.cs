using System;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// An error caused by what the user asked for (not by a fault of the program), whose message
	/// alone tells the user what to do; it is shown without a stack trace.
	/// </summary>
	public class UserFacingException : Exception
	{
		public UserFacingException(string message) : base(message)
		{
		}

		public UserFacingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
