/*
 * Converts between the Visual Studio package types for tokens, spans, severities and commands and
 * the Dravidor interface types. Trigger flags are copied one flag at a time, token kinds go
 * through explicit switches that fall back to Unknown, and colors are cast by number.
 * ParseRequestWrapper uses ToLexToken, ToTextSpanData and ToCommandStatus from here.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Windows.Media;

public class TokenConverters
{
	/// <summary>
	/// Each of the seven flags is tested on its own, so the two enums need not share bit values.
	/// Any other set bit is dropped. For example, MatchBraces|MethodTip yields
	/// TokenTriggers.MatchBraces|TokenTriggers.MethodTip.
	/// </summary>
	public static TokenTriggers ToTokenTriggers(FilterState po)
	{
		TokenTriggers tokenTriggers_ = 0;
		if ((po & FilterState.MatchBraces) != 0)
			tokenTriggers_ |= TokenTriggers.MatchBraces;
		if ((po & FilterState.MemberSelect) != 0)
			tokenTriggers_ |= TokenTriggers.MemberSelect;
		if ((po & FilterState.MethodTip) != 0)
			tokenTriggers_ |= TokenTriggers.MethodTip;
		if ((po & FilterState.Parameter) != 0)
			tokenTriggers_ |= TokenTriggers.Parameter;
		if ((po & FilterState.ParameterEnd) != 0)
			tokenTriggers_ |= TokenTriggers.ParameterEnd;
		if ((po & FilterState.ParameterNext) != 0)
			tokenTriggers_ |= TokenTriggers.ParameterNext;
		if ((po & FilterState.ParameterStart) != 0)
			tokenTriggers_ |= TokenTriggers.ParameterStart;
		return tokenTriggers_;
	}

	/// <summary>
	/// The four named severities map by name. Any other value is cast by its underlying number, so
	/// it only makes sense if both enums agree on that number.
	/// </summary>
	public static Microsoft.VisualStudio.Package.Severity ToSeverity(ErrorSeverity value)
	{
		switch (value)
		{
			case ErrorSeverity.Error: return Microsoft.VisualStudio.Package.Severity.Error;
			case ErrorSeverity.Fatal: return Microsoft.VisualStudio.Package.Severity.Fatal;
			case ErrorSeverity.Hint: return Microsoft.VisualStudio.Package.Severity.Hint;
			case ErrorSeverity.Warning: return Microsoft.VisualStudio.Package.Severity.Warning;
			default: return (Microsoft.VisualStudio.Package.Severity)value;
		}
	}

	/// <summary>
	/// Inverse of ToTokenTriggers over the same seven flags; a round trip keeps those flags and
	/// loses any others.
	/// </summary>
	public static FilterState ToTriggerFlags(TokenTriggers po)
	{
		FilterState location_ = 0;
		if ((po & TokenTriggers.MatchBraces) != 0)
			location_ |= FilterState.MatchBraces;
		if ((po & TokenTriggers.MemberSelect) != 0)
			location_ |= FilterState.MemberSelect;
		if ((po & TokenTriggers.MethodTip) != 0)
			location_ |= FilterState.MethodTip;
		if ((po & TokenTriggers.Parameter) != 0)
			location_ |= FilterState.Parameter;
		if ((po & TokenTriggers.ParameterEnd) != 0)
			location_ |= FilterState.ParameterEnd;
		if ((po & TokenTriggers.ParameterNext) != 0)
			location_ |= FilterState.ParameterNext;
		if ((po & TokenTriggers.ParameterStart) != 0)
			location_ |= FilterState.ParameterStart;
		return location_;
	}

	/// <summary>
	/// Names differ in two places: Punctuation becomes Delimiter and Whitespace becomes WhiteSpace.
	/// Any kind not listed becomes Unknown.
	/// </summary>
	public static TokenType ToTokenType(TokenKind type)
	{
		switch (type)
		{
			case TokenKind.Text: return TokenType.Text;
			case TokenKind.Identifier: return TokenType.Identifier;
			case TokenKind.Literal: return TokenType.Literal;
			case TokenKind.Keyword: return TokenType.Keyword;
			case TokenKind.String: return TokenType.String;
			case TokenKind.Comment: return TokenType.Comment;
			case TokenKind.Operator: return TokenType.Operator;
			case TokenKind.Unknown: return TokenType.Unknown;
			case TokenKind.Punctuation: return TokenType.Delimiter;
			case TokenKind.LineComment: return TokenType.LineComment;
			case TokenKind.Whitespace: return TokenType.WhiteSpace;
			default: return TokenType.Unknown;
		}
	}

	/// <summary>
	/// Mirror of ToTokenType, so each of these eleven values survives a round trip unchanged;
	/// unlisted types become Unknown.
	/// </summary>
	public static TokenKind ToTokenKind(TokenType type)
	{
		switch (type)
		{
			case TokenType.Text: return TokenKind.Text;
			case TokenType.Keyword: return TokenKind.Keyword;
			case TokenType.WhiteSpace: return TokenKind.Whitespace;
			case TokenType.LineComment: return TokenKind.LineComment;
			case TokenType.Comment: return TokenKind.Comment;
			case TokenType.String: return TokenKind.String;
			case TokenType.Literal: return TokenKind.Literal;
			case TokenType.Operator: return TokenKind.Operator;
			case TokenType.Unknown: return TokenKind.Unknown;
			case TokenType.Identifier: return TokenKind.Identifier;
			case TokenType.Delimiter: return TokenKind.Punctuation;
			default: return TokenKind.Unknown;
		}
	}

	/// <summary>
	/// Builds a fresh TokenInfo; Color is cast by number, while Trigger and Type go through the
	/// converters above.
	/// </summary>
	public static TokenInfo ToTokenInfo(ColorSpan tokenInfo)
	{
		return new TokenInfo()
		{
			Color = (TokenColor)tokenInfo.Color,
			EndIndex = tokenInfo.EndIndex,
			StartIndex = tokenInfo.StartIndex,
			Token = tokenInfo.Token,
			Trigger = ToTokenTriggers(tokenInfo.Trigger),
			Type = ToTokenType(tokenInfo.Type)
		};
	}

	/// <summary>
	/// Reverse of ToTokenInfo, except Color is widened to uint instead of cast to an enum.
	/// </summary>
	public static ColorSpan ToLexToken(TokenInfo tokenInfo)
	{
		return new ColorSpan()
		{
			Color = (uint)tokenInfo.Color,
			EndIndex = tokenInfo.EndIndex,
			StartIndex = tokenInfo.StartIndex,
			Token = tokenInfo.Token,
			Trigger = ToTriggerFlags(tokenInfo.Trigger),
			Type = ToTokenKind(tokenInfo.Type)
		};
	}

	/// <summary>
	/// Fills the existing info object in place rather than creating one, so whoever holds that
	/// object sees the new values. A null info throws on the first assignment.
	/// </summary>
	public static void CopyToTokenInfo(ColorSpan newTokenInfo, TokenInfo info)
	{
		info.Color = (TokenColor)newTokenInfo.Color;
		info.EndIndex = newTokenInfo.EndIndex;
		info.StartIndex = newTokenInfo.StartIndex;
		info.Token = newTokenInfo.Token;
		info.Trigger = ToTokenTriggers(newTokenInfo.Trigger);
		info.Type = ToTokenType(newTokenInfo.Type);
	}

	/// <summary>
	/// A null value yields a default TextSpan, with all four fields zero, instead of failing.
	/// </summary>
	public static TextSpan ToTextSpan(CommentSpanState value)
	{
		if (value == null)
			return new TextSpan();
		return new TextSpan()
		{
			iEndIndex = value.EndIndex,
			iEndLine = value.EndLine,
			iStartIndex = value.StartIndex,
			iStartLine = value.StartLine,
		};
	}

	/// <summary>
	/// No null check is needed here because TextSpan is a struct; the four fields are copied one to
	/// one.
	/// </summary>
	public static CommentSpanState ToTextSpanData(TextSpan value)
	{
		return new CommentSpanState()
		{
			EndIndex = value.iEndIndex,
			EndLine = value.iEndLine,
			StartIndex = value.iStartIndex,
			StartLine = value.iStartLine,
		};
	}

	/// <summary>
	/// The array itself must not be null, but null elements are allowed and become zeroed spans
	/// through ToTextSpan.
	/// </summary>
	public static TextSpan[] ToTextSpans(CommentSpanState[] value)
	{
		TextSpan[] results = new TextSpan[value.Length];
		for (int i=0; i<results.Length; i++)
			results[i] = ToTextSpan(value[i]);
		return results;
	}

	/// <summary>
	/// GotoRef and FindReferences both map to FindReferences; every other command maps to None.
	/// </summary>
	public static CommandSupport.CommandStatus ToCommandStatus(VSConstants.VSStd97CmdID value)
	{
		switch (value)
		{
			case VSConstants.VSStd97CmdID.GotoDecl: return CommandSupport.CommandStatus.GoToDeclaration;
			case VSConstants.VSStd97CmdID.GotoDefn: return CommandSupport.CommandStatus.GoToDefinition;
			case VSConstants.VSStd97CmdID.GotoRef:
			case VSConstants.VSStd97CmdID.FindReferences:
				return CommandSupport.CommandStatus.FindReferences;
			default: return CommandSupport.CommandStatus.None;
		}
	}
}
