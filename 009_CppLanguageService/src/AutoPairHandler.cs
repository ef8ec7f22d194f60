/*
 * Auto-closes brackets and quotes in a text view and remembers each inserted pair, so that later
 * keystrokes and edits can act on it. OnTypedChar treats the caret as sitting just after the typed
 * character. It first settles pairs that UpdateTrackedPairs marked resolved, then handles typing
 * over a tracked closer, and then decides whether InsertClosingChar should add a closer for an
 * opening character. UpdateTrackedPairs must be fed each edit so that close positions keep
 * following the text; the trackedPairs list is the state all of these share.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

/// <summary>
/// Automatically inserts the matching closing character when an opening bracket or quote is typed, and tracks the inserted pairs
/// </summary>
internal class AutoPairHandler
{
  /// <summary>
  /// When true, a closer may be added even when non-blank text follows the caret; when false, the
  /// rest of the line must be blank or start with a tracked closer.
  /// </summary>
  bool enabled; public bool Enabled { get { return enabled; } set { enabled = value; } }

  /// <summary>
  /// Paired by index with closingChars: the opener at index i closes with the char at index i, so
  /// '(' at 0 maps to ')' and '"' at 3 maps to itself.
  /// </summary>
  readonly string openingChars  = "([<\"'{";
  readonly string closingChars  = ")]>\"'}";
  /// <summary>
  /// One auto-inserted pair: where the opener and closer sit, the pair's index in openingChars, and
  /// Resolved, which UpdateTrackedPairs sets when only the opener was deleted.
  /// </summary>
  class TrackedPair
  {
    public SourceCoordinates OpenPosition, ClosePosition;
    public int Delimiter;
    public bool Resolved;
  };
  System.Collections.Generic.List<TrackedPair> trackedPairs = new System.Collections.Generic.List<TrackedPair>();
  public void OnTypedChar(IVsTextView view, char ch, ITextBuffer buffer)
  {
    if (openingChars == null || closingChars == null)
      return;

    // A resolved pair is dropped whatever the key, and i-- keeps the index on the element that
    // moved down; only a backspace also deletes the closer.
    for (int i = 0; i < trackedPairs.Count; i++)
    {
      SourceCoordinates caretPos = new SourceCoordinates(-1, -1);
      if (trackedPairs[i].Resolved)
      {
        if (!caretPos.Valid)
          Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out caretPos.Line, out caretPos.CharOffset));

        // The closer's stored position is not shifted when its opener is deleted, so it now sits
        // one column back. Example: '(' at column 4 recorded a close at (L,5); backspace removes
        // column 4, the caret lands on (L,4), which matches, so the ')' now at column 4 is removed
        // as well.
        SourceCoordinates pos = trackedPairs[i].ClosePosition;
        pos.CharOffset--;
        trackedPairs.RemoveAt(i--);

        if (ch == 8 && caretPos == pos)//if backspace
          view.ReplaceTextOnLine(caretPos.Line, caretPos.CharOffset, 1, "", 0);
      }
    }
    // Typing a closer just before a tracked closer collapses the two identical chars around the
    // caret into one, so the user types over the auto-inserted char.
    if (closingChars.IndexOf(ch) != -1)
    {
      int line, charOffset;
      Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out charOffset));
      var caretsPos = new SourceCoordinates(line, charOffset);
      for (int i = 0; i < trackedPairs.Count; i++)
      {
        if (trackedPairs[i].ClosePosition == caretsPos && charOffset > 0)
        {
          string s = buffer.GetText(line, charOffset - 1, line, charOffset + 1);
          // Reads the char before and the char after the caret; any mismatch stops the search over
          // the remaining pairs.
          if (s == null || s.Length != 2 || s[0] != ch || s[1] != ch)
            break;

          trackedPairs.RemoveAt(i);
          // Deleting the char before the caret shifts the remaining closer left, so setting the
          // caret to charOffset leaves it just after that closer.
          view.ReplaceTextOnLine(line, charOffset - 1, 1, "", 0);
          view.SetCaretPos(line, charOffset);
          i--;
        }
      }
    }
    {
      // The index into openingChars doubles as the index of the closer to insert.
      int i = openingChars.IndexOf(ch);
      if (i >= 0 && i < closingChars.Length)
      {
        int line, charOffset;
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out charOffset));
        string s = buffer.GetLine(line);
        bool nonBlockWhite = false;

        // Finds the first non-space, non-tab char after the caret; a closer at a tracked close
        // position counts as blank, so typing '[' inside an auto-inserted "()" can still pair.
        for (int k = charOffset; k < s.Length; k++)
        {
          if (s[k] != ' ' && s[k] != '\t')
          {
            bool breakAll = false;
            if (closingChars.IndexOf(s[k]) != -1)
            {
              SourceCoordinates pos = new SourceCoordinates(line, k);
              foreach (var t in trackedPairs)
              {
                if (t.ClosePosition == pos)
                {
                  breakAll = true;
                  break;
                }
              }
            }
            if (breakAll)
              break;
            nonBlockWhite = true;
            break;
          }
        }
        if (!nonBlockWhite || this.Enabled)
        {
          // The token category decides: '<' or '"' that begins an include path, any opener except
          // '<' in operator context, or a quote that begins a string or char literal; any other
          // category inserts nothing.
          var td = buffer.GetToken(line, charOffset);
          var ts = CppTokenizer.GetTokenCategory(td.Line);
          if (ts == CharClassifier.KeywordCategory.IncludePath && td.Start == charOffset - 1)
          {
            if (ch == '<' || ch == '"')
            {
              InsertClosingChar(view, line, charOffset, i);
              return;
            }
          }
          else if (ts == CharClassifier.KeywordCategory.Operator && ch != '<')
          {
            InsertClosingChar(view, line, charOffset, i);
            return;
          }
          else if (ts == CharClassifier.KeywordCategory.StringLiteral || ts == CharClassifier.KeywordCategory.CharLiteral)
          {
            if (td.Start == charOffset - 1)//after cursor begins the string
            {
              if (ch == '\'' || ch == '"')
              {
                InsertClosingChar(view, line, charOffset, i);
                return;
              }
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Inserts the closer at the caret and puts the caret back so it stays between the pair. Example:
  /// '(' typed at column 4 leaves the caret at 5, so ')' goes to column 5 and the pair (L,4)-(L,5)
  /// is recorded. Nothing happens at column 0, where no opener can precede the caret.
  /// </summary>
  private void InsertClosingChar(IVsTextView view, int line, int charOffset, int i)
  {
    if (charOffset <= 0)
      return;
    view.ReplaceTextOnLine(line, charOffset, 0, new string(closingChars[i], 1), 1);
    view.SetCaretPos(line, charOffset);
    trackedPairs.Add(new TrackedPair() { OpenPosition = new SourceCoordinates(line, charOffset - 1), ClosePosition = new SourceCoordinates(line, charOffset), Delimiter = i });
  }

  /// <summary>
  /// A one-char edit exactly at a pair's opener, with insPos equal to contentStart, marks the pair
  /// Resolved for the next OnTypedChar. Unresolved pairs whose edit does not start after the
  /// opener, or that runs past the closer, are dropped; the rest have their closer moved.
  /// </summary>
  internal void UpdateTrackedPairs(SourceCoordinates contentStart, SourceCoordinates contentEnd, SourceCoordinates insPos)
  {
    for (int i = 0; i < trackedPairs.Count; i++)
    {
      if (contentStart == trackedPairs[i].OpenPosition && contentEnd == trackedPairs[i].ClosePosition && insPos == contentStart && contentEnd.Line == contentStart.Line && contentEnd.CharOffset == contentStart.CharOffset + 1)
        trackedPairs[i].Resolved = true;
      else
      {
        if (!trackedPairs[i].Resolved && (!(contentStart > trackedPairs[i].OpenPosition) || contentEnd > trackedPairs[i].ClosePosition))
        {
          trackedPairs.RemoveAt(i--);
          continue;
        }
        if (contentEnd.Line == trackedPairs[i].ClosePosition.Line)
        {
          trackedPairs[i].ClosePosition.Line = insPos.Line;
          // The closer keeps its distance from contentEnd, measured from insPos: a closer at
          // (3,10) with contentEnd (3,6) and insPos (3,8) moves to 8 + (10 - 6) = 12. A closer on
          // a later line only has its line shifted.
          trackedPairs[i].ClosePosition.CharOffset = insPos.CharOffset + (trackedPairs[i].ClosePosition.CharOffset - contentEnd.CharOffset);
        }
        else
          trackedPairs[i].ClosePosition.Line = insPos.Line + (trackedPairs[i].ClosePosition.Line - contentEnd.Line);
      }
    }
  }
}
