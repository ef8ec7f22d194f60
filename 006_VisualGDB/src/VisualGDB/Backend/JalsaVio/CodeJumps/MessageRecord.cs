using System;

namespace VisualGDB.Backend.JalsaVio.CodeJumps
{
	/// <summary>
	/// A message shown instead of results: nothing was found, or the search failed.
	/// </summary>
	public class MessageRecord
	{
		public string Text { get; }
		/// <summary>The failure behind the message, or null for a plain message.</summary>
		public Exception Exception { get; }
		public bool IsError => Exception != null;

		public MessageRecord(string text)
		{
			Text = text;
		}

		public MessageRecord(Exception exception)
		{
			Exception = exception;
			Text = exception?.Message;
		}
	}
}
