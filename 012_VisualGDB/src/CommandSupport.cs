using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// What one parse of a source file gives the editor glue: the matched braces, the markers and
/// declarations it found, the collapsible regions, the method-tip session, and the providers that
/// answer go-to, member-list and tooltip requests at a position. The parser fills it in; the
/// authoring scope and the source read it.
/// </summary>
public class CommandSupport
{
	/// <summary>The command an editor request came from, as the go-to provider sees it.</summary>
	public enum CommandStatus
	{
		None,
		GoToDeclaration,
		GoToDefinition,
		FindReferences,
	}

	/// <summary>
	/// The brackets of a method tip: the opening one (OpenBracket), the span of the call the tip is shown
	/// for (CallSpan) and the closing one (CloseBracket). A zero character means the editor's default bracket.
	/// </summary>
	public struct DelimiterSet
	{
		public char OpenBracket;
		public CommentSpanState CallSpan;
		public char CloseBracket;
	}

	/// <summary>
	/// A collapsible region of the file: whether it starts collapsed (IsHidden), the text it covers (Span),
	/// the banner shown while it is collapsed (Banner) and whether the editor must collapse it again
	/// after it was added (IsDefault).
	/// </summary>
	public class HiddenRegionInfo
	{
		public bool IsHidden;
		public Microsoft.VisualStudio.TextManager.Interop.TextSpan Span;
		public string Banner;
		public bool IsDefault;
	}

	/// <summary>The place a go-to request ends at: a file and the span in it. FilePath is null when nothing was found.</summary>
	public struct GoToResult
	{
		public string FilePath;
		public CommentSpanState Location;
		/// <summary>The fully qualified name of the symbol the request ended at.</summary>
		public string FQName;

		/// <summary>The file as the peek window names it: a local path, or a URI for a file on a remote machine.</summary>
		public string RemoteOrStandaloneFilePath => FilePath;
		/// <summary>The span of the definition found.</summary>
		public CommentSpanState DefnLocation => Location;
	}

	/// <summary>
	/// A go-to request that a caller repeats (for instance after choosing among several targets);
	/// a first request passes null.
	/// </summary>
	public class GoToRequest
	{
	}

	/// <summary>Answers go-to requests at a position of a view.</summary>
	public interface IGoToProvider
	{
		GoToResult GetGotoDefinition(CommandStatus command, IVsTextView view, int line, int column, GoToRequest request);
	}

	/// <summary>Gives the member or word-completion list at a position of a view.</summary>
	public interface IDeclarationProvider
	{
		DeclarationSet FindDeclarationsAtPosition(IVsTextView view, int line, int column, EditableBuffer buffer);
	}

	/// <summary>Gives the tooltip text at a position of a view (Key) and the span it covers (Value).</summary>
	public interface ITooltipProvider
	{
		KeyValuePair<string, CommentSpanState> GetTooltipAtPosition(IVsTextView view, int line, int column);
	}

	/// <summary>
	/// The method-tip state of one parse: the overloads it found, the one the caret is in and the
	/// brackets around the call. It stays valid while the caret stays at the same line, column and
	/// word, so a repeated method-tip request reuses it instead of parsing again.
	/// </summary>
	public class DisposableSession : IDisposable
	{
		readonly int m_Line;
		readonly int m_Column;
		readonly string m_Text;
		MethodEntry[] m_Methods;
		readonly int m_CurrentMethod;
		readonly DelimiterSet m_Delimiters;
		bool m_Disposed;

		public DisposableSession(int line, int column, string text, MethodEntry[] methods, int currentMethod, DelimiterSet delimiters)
		{
			m_Line = line;
			m_Column = column;
			m_Text = text;
			m_Methods = methods ?? new MethodEntry[0];
			m_CurrentMethod = currentMethod;
			m_Delimiters = delimiters;
		}

		/// <summary>True while the session is alive and was made for the same line, column and word.</summary>
		public bool MatchesForLine(int line, int column, string text)
		{
			return !m_Disposed && line == m_Line && column == m_Column && string.Equals(text ?? "", m_Text ?? "", StringComparison.Ordinal);
		}

		/// <summary>The overloads of the called method.</summary>
		public MethodEntry[] GetDeclarations()
		{
			return m_Methods;
		}

		/// <summary>The index of the overload the caret is in.</summary>
		public int GetTypeMembers()
		{
			return m_CurrentMethod;
		}

		/// <summary>The brackets around the call and its span.</summary>
		public DelimiterSet GetCurrentContextDisplayName()
		{
			return m_Delimiters;
		}

		public void Dispose()
		{
			m_Disposed = true;
			m_Methods = new MethodEntry[0];
		}
	}

	/// <summary>Answers go-to requests; null when the parse gives no navigation.</summary>
	public IGoToProvider LanguageServicesInterop { get; set; }

	/// <summary>Gives member lists; null when the parse gives none.</summary>
	public IDeclarationProvider DeclarationProvider { get; set; }

	/// <summary>Gives tooltips; null when the parse gives none.</summary>
	public ITooltipProvider TooltipProvider { get; set; }

	/// <summary>Sets of spans that belong together (a bracket and its partner), one array a set.</summary>
	public List<CommentSpanState[]> BraceMatches { get; set; }

	/// <summary>Highlights that replace the plain result when set (for instance the references of the word under the caret).</summary>
	internal SpanHighlight MarkersOfInterest { get; set; }

	/// <summary>The places the parse offers smart tags at.</summary>
	public ErrorItem[] Declarations { get; set; }

	/// <summary>The collapsible regions of the file.</summary>
	public List<HiddenRegionInfo> RegionStructure { get; set; }

	/// <summary>The method-tip session, when the parse was made for a method tip.</summary>
	public DisposableSession ParseInfo { get; set; }
}
