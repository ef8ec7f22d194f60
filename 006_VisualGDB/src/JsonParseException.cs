/*
 * Exception that carries only a message string, with no inner exception.
 */
using System;
using System.Xml.Serialization;

public class JsonParseException : Exception
{
	public JsonParseException(string message) : base(message) { }
}
