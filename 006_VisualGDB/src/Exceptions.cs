/*
 * Exceptions raised when editing target definitions, plus StatementReference2, which pairs a
 * backtrace entry with a shared flag; EnsureEditable throws one of these before an edit proceeds.
 */
using System;
using Dravidor.PropertyEngine;

public class SharedStatementException : Exception
{
	public SharedStatementException(TargetBacktraceEntry definition)
		: base("The " + definition.StatementName + " statement used to define the current target is also used by other targets and cannot be edited automatically.\r\nConsider defining a project-specific property schema to support editing custom target macros.")
	{
	}
}

public class BuildFrameworkEditException : Exception
{
	public readonly NonEditableFlag Flag;
	public readonly string StatementName;

	/// <summary>
	/// The folder name passed in is also kept in the StatementName field.
	/// </summary>
	public BuildFrameworkEditException(NonEditableFlag attributes, string folderName)
		: base("Cannot edit statements in " + folderName + " because it is a part of the build framework")
	{
		Flag = attributes;
		StatementName = folderName;
	}
}

public struct StatementReference2
{
	public TargetBacktraceEntry Target;
	public bool IsShared;

	/// <summary>
	/// A reference counts as located once its entry has a file path; the line number is not
	/// checked.
	/// </summary>
	public bool IsLocated => Target.RawFilePath != null;

	public void EnsureEditable()
	{
		if (!IsLocated)
			throw new Exception("Could not locate the definition of the selected target");

		if (!IsShared)
			throw new SharedStatementException(Target);
	}

	public override string ToString()
	{
		return Target.StatementName;
	}
}
