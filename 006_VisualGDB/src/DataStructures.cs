/*
 * Groups related values into structs made only of fields, with no methods or constructors, so each
 * field keeps its default (null, zero or an unset nullable) until a caller assigns it. Assigning a
 * struct copies its fields, but arrays such as Items, Values, Paths and Data remain shared between
 * the copies.
 */
using System;
using BSPEngine;

public struct OutputLineRecord
{
	public ITerminalSession Info;
	public IConsoleOutputClassifier Classifier;
}

[Serializable]
public struct VersionTriple
{
	public int Major;
	public int Minor;
	public int Build;
}

public struct ParameterBlock
{
	public DetachedCoverageBlock[] Items;
}

[Serializable]
public struct SizeInfo
{
	public int StartLine;
	public int StartColumn;
	public int EndLine;
	/// <summary>
	/// The struct is serializable, so reordering these fields changes its layout.
	/// </summary>
	public int EndColumn;
}

internal struct SearchEntry
{
	public string Key;
	public string[] Values;
}

public struct ProjectDescriptor2
{
	/// <summary>
	/// Address and Size are nullable, so "not set" stays distinct from zero.
	/// </summary>
	public ulong? Address;
	public string Name;
	public string Path;
	public string Directory;
	public string Version;
	public DescriptorKind Kind;
	public ScanOptions2 Options;
	public uint? Size;
	public string Identifier;
	public byte[] Data;
}

internal struct ItemPathGroup
{
	public string Name;
	public string[] Paths;
}
