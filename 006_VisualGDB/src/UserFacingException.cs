using System;

/// <summary>
/// An error whose message is written for the user (it says what cannot be done and what to do
/// instead), so it is shown as it is, without a stack trace or a report prompt.
/// </summary>
public class UserFacingException : Exception
{
	public UserFacingException(string message)
		: base(message)
	{
	}

	public UserFacingException(string message, Exception innerException)
		: base(message, innerException)
	{
	}
}
