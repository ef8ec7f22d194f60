/*
 * Holds host connection settings in a value struct and declares a source of per-file annotations
 * that signals changes through an event.
 */
using System;
using VisualGDB.Backend.Annotations.Public;

public struct HostEntry
{
	public string Host;
	public string UserName;
	public string Password;
	public int Port;
	public string Database;
	public string Path;
}

public interface IAnnotationSource : IAnnotationChangeNotifier
{
	CodeAnnotationSet GetAllAnnotationsForSourceFile(string FileName);
	event Action AnnotationsChanged;
}
