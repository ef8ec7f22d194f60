/*
 * Reports that no stored connection exists for the given user and host, naming both in the
 * message.
 */
using System;

public class MissingRemoteConnectionException : Exception
{
	public MissingRemoteConnectionException(string host, string userName)
		: base("Missing remote connection: " + userName + "@" + host + ". Use the SSH Connection Manager to create it.")
	{
	}
}
