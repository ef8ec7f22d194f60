using System;
using ZalmeZa;

/// <summary>
/// Base for the arguments a source's navigation model raises when it changes; each nested class
/// carries the data of one kind of change.
/// </summary>
internal abstract class ChangeEventArgs : EventArgs
{
	protected ChangeEventArgs()
	{
	}

	/// <summary>
	/// A new parsed source became the active one (null when none is).
	/// </summary>
	public class SourceSetEventArgs : ChangeEventArgs
	{
		public readonly SourceInsights Source;

		public SourceSetEventArgs(SourceInsights source)
		{
			Source = source;
		}
	}

	/// <summary>
	/// The caret moved: where it is now and the entity that encloses it, if any.
	/// </summary>
	public class LocationEventArgs : ChangeEventArgs
	{
		public readonly SourceCoordinates Location;
		/// <summary>
		/// The offset of Location in the parsed text, or -1 when it could not be mapped.
		/// </summary>
		public readonly int Offset;
		public readonly Navigator.SymbolInfo Entity;

		public LocationEventArgs(SourceCoordinates location, int offset, Navigator.SymbolInfo entity)
		{
			Location = location;
			Offset = offset;
			Entity = entity;
		}
	}

	/// <summary>
	/// The list of navigation targets offered for the current symbol was replaced.
	/// </summary>
	public class TargetsEventArgs : ChangeEventArgs
	{
		public readonly ProjectJalsaVioBackend.ResolvedSymbol[] Targets;

		public TargetsEventArgs(ProjectJalsaVioBackend.ResolvedSymbol[] targets)
		{
			Targets = targets;
		}
	}

	/// <summary>
	/// The model was disposed; no further events follow.
	/// </summary>
	public class DisposedEventArgs : ChangeEventArgs
	{
		public DisposedEventArgs()
		{
		}
	}
}
