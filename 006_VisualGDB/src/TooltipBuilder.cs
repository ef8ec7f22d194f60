using System;
using System.IO;
using System.Text;

/// <summary>
/// Builds tooltip text for code symbols.
/// </summary>
public class TooltipBuilder {
  private readonly int _maxLengthLabel;

  private readonly int _lineHeightInfo;

  private readonly int _maxLengthInfo;

  private readonly int _lineHeightDoc;

  /// <summary>
  /// Line separator.
  /// </summary>
  public string LineBreak = "\r\n";

  private Lexer _lexer = new Lexer(null, false);

  /// <summary>
  /// A constructor.
  /// </summary>
  /// <param name="maxLengthLabel">Max line length before wrapping.</param>
  /// <param name="lineHeightInfo">Max lines of the signature.</param>
  /// <param name="maxLengthInfo">Max lines of the documentation.</param>
  /// <param name="lineHeightDoc">Max lines of the main text.</param>
  public TooltipBuilder(int maxLengthLabel = -1, int lineHeightInfo = -1, int maxLengthInfo = -1, int lineHeightDoc = -1) {
    this._maxLengthLabel = maxLengthLabel;
    this._lineHeightInfo = lineHeightInfo;
    this._maxLengthInfo = maxLengthInfo;
    this._lineHeightDoc = lineHeightDoc;
  }

  /// <summary>
  /// Joins lines into one paragraph and cuts the text at the first top-level opening brace.
  /// </summary>
  /// <returns>Formatted string.</returns>
  private string ProduceHardLineBreaks(string text) {
    if (text == null) {
      return null;
    }

    var contectType = Lexer.TokenKind.Initial;
    var result = new StringBuilder();
    var level = 0;
    var levelOver = false;
    var bracketStart = -1;

    foreach (var fragment in text.Split('\n')) {
      var line = fragment.Trim();

      // The token kind is passed by ref so lexer state carries over from one line to the next.
      var segments = this._lexer.FormatText(line, ref contectType, true);
      if (segments != null) {
        foreach (var segment in segments) {
          if (segment.Kind == Lexer.TokenKind.Code) {
            char c = line[segment.StartIndex];
            switch (c) {
              // Angle brackets are skipped so generic arguments do not change the nesting level.
              case '<':
              case '>':
                continue;
            }

            // Only at top level, or once nesting has gone below zero, does a '{' cut the text;
            // this break leaves only the segment loop, and line 113 then stops the line loop.
            if (levelOver || level == 0) {
              if (c == '{') {
                bracketStart = segment.StartIndex;
                break;
              }
            }

            if (Lexer.IsOpenBracket(line[segment.StartIndex])) {
              ++level;
            }
            else {
              --level;

              // Once set, levelOver stays true, so any later '{' cuts the text.
              if (level < 0) {
                levelOver = true;
              }
            }
          }
        }
      }

      if (bracketStart != -1) {
        line = line.Substring(0, bracketStart);
      }

      if (!string.IsNullOrEmpty(line)) {
        if (result.Length > 0) {
          // Lines starting with '#' stay on their own line; other lines are joined with one space,
          // so "int F(" and "int x)" become "int F( int x)".
          if (line[0] == '#') {
            result.Append(this.LineBreak);
          }
          else {
            result.Append(' ');
          }
        }

        result.Append(line);

        if (line[0] == '#') {
          result.Append(this.LineBreak);
        }
      }

      if (bracketStart != -1) {
        break;
      }
    }

    return result.ToString();
  }

  /// <summary>
  /// Performs text wrapping.
  /// </summary>
  /// <param name="text">Text to wrap.</param>
  /// <param name="maxLines">Max lines to show.</param>
  private string ProduceWordBreaks(string text, int maxLines) {
    if (text == null) {
      return null;
    }

    // Zero lines gives empty text; a negative maxLines means no line limit.
    if (maxLines == 0) {
      return string.Empty;
    }

    if (maxLines < 0 && this._maxLengthLabel < 0) {
      return text;
    }

    var result = new StringBuilder();

    var loopTotal = 0;

    foreach (var fragmentTemp in text.Split(
      new[] { '\r', '\n' },
      StringSplitOptions.RemoveEmptyEntries)) {
      var fragment = fragmentTemp;
      while (this._maxLengthLabel >= 0 && fragment.Length > this._maxLengthLabel) {
        // Splits at the last space or tab at or before _maxLengthLabel, or else at the first one
        // after it, and drops that character. With a limit of 10, "alpha beta gamma" becomes
        // "alpha beta" and "gamma".
        var index = fragment.LastIndexOfAny(
          new[] { ' ', '\t' },
          this._maxLengthLabel);

        if (index == -1) {
          index = fragment.IndexOfAny(
            new[] { ' ', '\t' });
        }

        // With no usable break point, the rest of the fragment is kept as one long line.
        if (index == -1 || index == 0) {
          break;
        }

        if (maxLines > 0) {
          ++loopTotal;

          // Past the limit, "..." takes the place of the extra line and the rest is dropped.
          if (loopTotal > maxLines) {
            result.Append("..." + this.LineBreak);
            return result.ToString();
          }
        }

        result.Append(fragment.Substring(0, index));
        result.Append(this.LineBreak);

        fragment = fragment.Substring(index + 1);
      }

      if (!string.IsNullOrEmpty(fragment.Trim())) {
        if (maxLines > 0) {
          ++loopTotal;

          if (loopTotal > maxLines) {
            result.Append("..." + this.LineBreak);
            return result.ToString();
          }
        }

        result.Append(fragment);
        result.Append(this.LineBreak);
      }
    }

    return result.ToString();
  }

  /// <summary>
  /// Produces a tooltip text from a symbol.
  /// </summary>
  /// <param name="symbol">Symbol to process.</param>
  /// <param name="hDelta">Number of other overloads.</param>
  /// <param name="reduced">Reduced descroption.</param>
  /// <param name="xmlInfo">XML documentation mode.</param>
  /// <param name="appendCompleteLocation">Prepend the main text to the XML documentation.</param>
  /// <returns>New tooltip.</returns>
  public Tooltip BuildTooltip(
    SymbolDetails symbol,
    int hDelta,
    bool reduced,
    bool xmlInfo,
    bool appendCompleteLocation) {
    if (symbol == null || symbol.FilePath == null) {
      return null;
    }

    var doc = this.ProduceHardLineBreaks(symbol.FilePath);

    doc = this.ProduceWordBreaks(doc, this._lineHeightDoc);

    // XML mode returns early, so signature, type, location and overload count are not added.
    if (xmlInfo) {
      var xmlString = GetDocumentation(symbol);

      if (xmlString != null) {
        if (!string.IsNullOrEmpty(doc) && appendCompleteLocation) {
          // Joined with "\r\n" whatever LineBreak holds.
          xmlString = doc.TrimEnd('\r', '\n') + "\r\n" + xmlString;
        }

        return new Tooltip(xmlString);
      }
    }

    var hasDocumentation = !string.IsNullOrEmpty(symbol.Documentation);

    if (!string.IsNullOrEmpty(symbol.Signature)) {
      doc += this.LineBreak + this.ProduceWordBreaks(symbol.Signature.Trim(), this._lineHeightInfo);
    }

    if (!string.IsNullOrEmpty(symbol.TypeName)) {
      doc += this.LineBreak + symbol.TypeName.Trim();
    }

    if (hasDocumentation) {
      doc += this.LineBreak + this.ProduceWordBreaks(symbol.Documentation.Trim(), this._maxLengthInfo);
    }

    if (!reduced) {
      var declaredInLocation = GetDeclaredLocation(symbol);

      if (declaredInLocation != null) {
        doc += this.LineBreak + this.LineBreak +
          "Declared: " +
          declaredInLocation;
      }
    }

    // For example, 1 gives "+ 1 overload" and 3 gives "+ 3 overloads".
    if (hDelta != 0) {
      doc += string.Format(
        "{0}{0}+ {1} overload{2}",
        this.LineBreak,
        hDelta,
        hDelta == 1 ? "" : "s");
    }

    return new Tooltip(doc);
  }

  /// <summary>
  /// Returns the file name and position where the symbol is declared.
  /// </summary>
  /// <param name="symbol">Symbol to process.</param>
  /// <returns>Location string or null.</returns>
  public static string GetDeclaredLocation(SymbolDetails symbol) {
    if (symbol == null || symbol.Name == null || symbol.Line <= 0 || symbol.Column <= 0) {
      return null;
    }

    try {
      var path = symbol.Name;

      try {
        // The file name is used as the search pattern, and the match is taken only if it equals
        // the path ignoring case, so the name is shown with its on-disk casing. Any failure keeps
        // the given path.
        var matches = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path));

        if (matches.Length != 0 && StringComparer.InvariantCultureIgnoreCase.Compare(matches[0], path) == 0) {
          path = matches[0];
        }
      }
      catch {
      }

      return string.Format("{0}:({1},{2})", Path.GetFileName(path), symbol.Line, symbol.Column);
    }
    catch {
      return null;
    }
  }

  /// <summary>
  /// Builds text from the symbol's XML documentation comment.
  /// </summary>
  /// <param name="symbol">Symbol to process.</param>
  /// <returns>Documentation text or null.</returns>
  public static string GetDocumentation(SymbolDetails symbol) {
    try {
      var comment = DocCommentParser.ParseComment(symbol);

      // Without a non-empty summary, remarks and parameters are ignored and null is returned.
      if (!string.IsNullOrEmpty(comment != null ? comment.Summary : null)) {
        var result = new StringBuilder();
        result.Append(comment.Summary);

        if (!string.IsNullOrEmpty(comment.Remarks)) {
          result.Append("\n\n");
          result.Append(comment.Remarks);
        }

        if (comment.ParamDescriptions != null) {
          result.AppendLine();

          foreach (var param in comment.ParamDescriptions) {
            // Each parameter name is followed by its description lines, each indented by four
            // spaces.
            result.Append(param.Key + ":\n");

            foreach (var line in (param.Value ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
              result.Append("    " + line.Trim() + "\n");
            }
          }
        }

        return result.ToString();
      }
    }
    catch {
    }

    return null;
  }

  /// <summary>
  /// Tooltip string builder.
  /// </summary>
  public class Tooltip {
    private string _tooltip;

    /// <summary>
    /// A constructor.
    /// </summary>
    /// <param name="text">Initial text.</param>
    internal Tooltip(string text) {
      // Trailing line breaks are trimmed so Append joins with exactly one "\n".
      this._tooltip = text?.TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Appends text.
    /// </summary>
    /// <param name="text">Text to append.</param>
    public void Append(Tooltip text) {
      if (text != null) {
        this._tooltip += "\n" + text._tooltip;
      }
    }

    /// <summary>
    /// Returns a text string.
    /// </summary>
    /// <returns>A string.</returns>
    public override string ToString() {
      return this._tooltip;
    }

    /// <summary>
    /// Produces a new tooltip.
    /// </summary>
    /// <param name="text">Initial text.</param>
    /// <returns>A tooltip.</returns>
    public static Tooltip Create(string text) {
      return new Tooltip(text);
    }

    /// <summary>
    /// Trims number of lines.
    /// </summary>
    /// <param name="maxLines">Max lines.</param>
    public void Truncate(int maxLines) {
      var lines = this._tooltip.Split('\n');

      // A limit of 1 or less leaves the text unchanged. The last kept line becomes "...", so 5
      // lines with maxLines 3 give two lines and "...".
      if (lines.Length > maxLines && maxLines > 1) {
        Array.Resize(ref lines, maxLines);
        lines[maxLines - 1] = "...";
        this._tooltip = string.Join("\n", lines);
      }
    }
  }
}
