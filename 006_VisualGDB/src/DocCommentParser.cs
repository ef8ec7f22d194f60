using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravidor;

public partial class DocCommentParser {
	public enum CommentKind {
		None = 0,
		TripleSlashLine,
		BangLine,
		LineComment,
		BangBlock,
		DocBlock,
		PlainBlock,
		StarBlock,
		SlashDivider,
	}

	/// <summary>
	/// ToString joins Lines with line endings and gives an empty string when Lines is null.
	/// </summary>
	public struct CommentBlock {
		public CommentKind Kind;
		public List<string> Lines;

		public override string ToString() {
			StringBuilder ret = new StringBuilder();

			if(Lines != null)
				foreach(string s in Lines)
					ret.AppendLine(s);

			return ret.ToString();
		}
	}

	public class ParsedComment {
		public string Summary;
		public string RawText, Remarks;
		public Dictionary<string, string> ParamDescriptions = new Dictionary<string, string>();
	}

	struct CommentToken {
		public bool IsBlock;
		public string Text;
	}

	static IEnumerable<CommentToken> GeneratePartsOfFile(string data) {
		if(data == null)
			yield break;
		for(int i = 0; i < data.Length; ) {
			int slash = data.IndexOf('/', i);

			// A slash in the last position cannot open a two-character comment marker.
			if(slash >= data.Length-1 || slash == -1)
				yield break;

			if(data[slash+1] == '/' || data[slash+1] == '*') { //possible comment
				bool lineComment = data[slash+1] == '/';
				int endIndex = data.IndexOf(lineComment ? "\n" : "*/", slash+2);

				if(endIndex == -1)
					endIndex = data.Length;

				// Math.Min keeps the +2 of an unterminated block from running past the end.
				yield return new CommentToken {
					Text = data.Substring(slash, Math.Min(endIndex-slash+(lineComment ? 0 : 2), data.Length-slash)),
					IsBlock = !lineComment
				};

				i = endIndex + (lineComment ? 1 : 2);
			} else
				i = slash+1; //single slash, not a comment starter
		}
	}

	public static CommentBlock[] SplitCommentBlocks(SymbolDetails symbol) {
		if(symbol == null)
			return null;

		var blocks = new List<CommentBlock>();

		using(var parts = GeneratePartsOfFile(symbol.Signature + "\n" + symbol.Documentation).GetEnumerator())
			for(bool exists=parts.MoveNext(); exists; ) {
				if(!parts.Current.IsBlock) { //line comment
					if(IsTextOnlySlashes(parts.Current.Text)) { //divider line
						var lines = new List<string>();
						
						//collect all lines of the comment until the next divider
						for(exists = parts.MoveNext(); exists; exists = parts.MoveNext()) {
							if(parts.Current.IsBlock || IsTextOnlySlashes(parts.Current.Text)) //comment or line of slashes, break comments
								break;
							var text=parts.Current.Text.Trim();
							if(text.StartsWith("//!"))
								break;
							// index+1 removes only the first slash, so "// text" is stored as "/
							// text".
							var index = text.IndexOf("//");
							if(index != -1)
							{
								var str = text.Substring(index+1);
								lines.Add(str);
							}
						}

						if(lines.Count > 0)
							blocks.Add(new CommentBlock { Lines = lines, Kind=CommentKind.SlashDivider });
						// A closing divider is skipped so it does not open another divider
						// section.
						if(IsTextOnlySlashes(parts.Current.Text)) //next section
							parts.MoveNext();
					} else { //sections with same number of slashes etc.
						var text = parts.Current.Text.Trim();
						// Only lines with exactly this prefix join the block, so "//" and "///"
						// lines start separate blocks.
						var firstSlashes = GetPrefix(text, '/', '!');
						var lines = new List<string> { text.Substring(firstSlashes.Length) };

						for(exists = parts.MoveNext(); exists; exists = parts.MoveNext()) {
							if(parts.Current.IsBlock)
								break;
							var currentText = parts.Current.Text.Trim();
							if(GetPrefix(currentText, '/', '!') != firstSlashes)
								break;
							lines.Add(currentText.Substring(firstSlashes.Length));
						}

						if(lines.Count > 0) {
							var type = new CommentBlock { Lines = lines, Kind=CommentKind.LineComment };

							// Any other prefix, such as "////", stays LineComment.
							switch(firstSlashes) {
								case "//!": type.Kind = CommentKind.BangLine; break;
								case "///": type.Kind = CommentKind.TripleSlashLine; break;
							}

							blocks.Add(type);
						}
					}
				} else {
					var lines = parts.Current.Text.Split(new[]{"\n"}, StringSplitOptions.RemoveEmptyEntries);

					// The block is fully handled in this branch, so the enumerator moves on before
					// the continue can skip ahead.
					exists = parts.MoveNext(); //before continuing test is IEnumerator is exhausted

					if(lines==null || lines.Length==0)
						continue;
					lines[0] = lines[0].Trim();

					var entry=new CommentBlock { Kind=CommentKind.PlainBlock, Lines=new List<string>() };

					if(lines[0].Length >= 4 && IsTextOnlySlashes(lines[0].Substring(1), '*'))
						entry.Kind = CommentKind.StarBlock;
					else if(lines[0].StartsWith("/*!"))
						entry.Kind=CommentKind.BangBlock;
					else if(lines[0].StartsWith("/**"))
						entry.Kind=CommentKind.DocBlock;

					bool hasText=false;

					foreach(var line in lines) {
						var newLine = line.Trim();

						// Lines without a leading star keep their original untrimmed text.
						if(newLine.StartsWith("*"))
							newLine=newLine.Substring(1);
						else
							newLine = line;

						if(newLine.Length > 0 && IsTextOnlySlashes(newLine.Replace('/', '*'), '*'))
							continue; //decoration line, skip it
						if(newLine.Length > 0)
							hasText = true;

						entry.Lines.Add(newLine);
					}

					// Blocks whose remaining lines are all empty are dropped.
					if(hasText)
						blocks.Add(entry); //only keep non-empty comments
				}
			}

		return blocks.ToArray();
	}
}
