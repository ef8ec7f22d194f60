/*
 * Turns the comment blocks split from a symbol into a ParsedComment with raw text, summary,
 * parameter descriptions and remarks. ParseVsDocumentation reads XML summary and param elements.
 * It returns null when no marker tag appears or the XML fails to load. ParseData is the
 * Doxygen-style path: it reads \param, @param, \brief and @brief lines plus free text.
 */
using System;
using System.Linq;
using System.Xml;
using System.Text;
using MeldeTia.Tools;

partial class DocCommentParser {
	/// <summary>
	/// Null fails, but empty or whitespace-only text passes because the loop never runs; e.g.
	/// "////" is true, "//x" is false.
	/// </summary>
	static bool IsTextOnlySlashes(string text, char c = '/') {
		if(text == null)
			return false;

		text = text.Trim();

		for(int i = 0; i < text.Length; ++i)
			if(text[i] != c)
				return false;

		return true;
	}

	/// <summary>
	/// Returns the leading run of characters drawn from specifiedChars, e.g. ("///text", '/', '!')
	/// gives "///"; if every character matches, the whole text comes back.
	/// </summary>
	static string GetPrefix(string text, params char[] specifiedChars) {
		var chars = new string(specifiedChars);

		for(int i = 0; i < text.Length; ++i)
			if(chars.IndexOf(text[i]) == -1)
				return text.Substring(0, i);
		return text;
	}

	static ParsedComment ParseData(CommentBlock[] data) {
		var ret = new ParsedComment();
		
		var rawBuilder = new StringBuilder();
		foreach(var section in data)
			rawBuilder.Append(section.ToString());

		ret.RawText = rawBuilder.ToString().Trim();

		foreach(var section in data) {
			bool isBriefOrConsecutive = false;

			switch(section.Kind) {
				case CommentKind.TripleSlashLine:
				case CommentKind.BangLine:
				case CommentKind.DocBlock: if(ret.Summary == null) {
					ret.Summary = section.ToString(); //in the case there is a big block at the start
					isBriefOrConsecutive = true;
				} break;
			}

			if(section.Lines != null) {
				var sectionText = new StringBuilder();

				for(int j = 0; j < section.Lines.Count; j++) {
					var text = section.Lines[j].Trim();
					var subSectionTextBuilder = new StringBuilder();

					// "\param", "@param", "\brief" and "@brief" are all six characters, which is
					// why Substring(6) strips any of them.
					bool isParam = text.StartsWith("\\param") || text.StartsWith("@param");
					bool isBrief = text.StartsWith("\\brief") || text.StartsWith("@brief");

					if(isParam || isBrief) { //save params and brief in Doxygen comments
						string paramName=null;

						if(isParam) {
							var paramText = text.Substring(6).Trim();
							// A param line with no whitespace after the name has no description
							// and is dropped.
							var spaceIndex=paramText.IndexOfAny(new[]{' ', '\t'});
							if(spaceIndex == -1)
								continue;
							paramName=paramText.Substring(0, spaceIndex);
							subSectionTextBuilder.AppendLine(paramText.Substring(spaceIndex).Trim());
						}
						else
							subSectionTextBuilder.AppendLine(text.Substring(6).Trim());

						for(j++; j < section.Lines.Count; j++) { //read the contents of the param or brief
							text = section.Lines[j].Trim();
							if(text.StartsWith("@") || text.StartsWith("\\") || text=="") //stop condition
								break;
							subSectionTextBuilder.AppendLine(text);
						}

						if(isBrief)
							ret.Summary = subSectionTextBuilder.ToString().Trim();
						else if(paramName != null)
							ret.ParamDescriptions[paramName] = subSectionTextBuilder.ToString().Trim();
						// Steps back so the outer j++ revisits the line that stopped the inner
						// loop, letting a following tag be parsed.
						j--;
					} else if(!isBriefOrConsecutive) //no special treatment
						sectionText.AppendLine(text);
				}

				// Returns at the first section that leaves plain text once a summary or parameter
				// exists, so later sections are never read.
				if((ret.Summary != null || ret.ParamDescriptions.Count > 0) && sectionText.Length > 0) //only save this block of comment when other parts, like params, are set with info, because we are not interested in in-body comments
				{
					ret.Remarks = sectionText.ToString().Trim();
					return ret;
				}
			}
		}
		return ret;
	}

	/// <summary>
	/// Text children are copied as-is, each para child is preceded by a line break, and any other
	/// element contributes only its InnerText, so nested markup is flattened.
	/// </summary>
	static string XmlElementToString(XmlElement element) {
		StringBuilder buffer = new StringBuilder();

		foreach(XmlNode node in element.ChildNodes) {
			var textNode = node as XmlText;

			if(textNode != null)
				buffer.Append(textNode.InnerText);
			else {
				var xmlElement = node as XmlElement;
				
				if(xmlElement != null && xmlElement.Name == "para") {
					if(!buffer.ToString().Trim().EndsWith("\n"))
						buffer.AppendLine();

					buffer.Append(xmlElement.InnerText);
				} else
					buffer.Append(node.InnerText);
			}
		}

		return buffer.ToString();
	}

	static ParsedComment ParseVsDocumentation(CommentBlock[] data) {
		var ret = new ParsedComment();
		var rawBuilder = new StringBuilder();

		foreach(var section in data)
			rawBuilder.Append(section.ToString());
		
		ret.RawText = rawBuilder.ToString().Trim();
		
		// The check is case-insensitive.
		if(ret.RawText.IndexOf("<summary>", StringComparison.InvariantCultureIgnoreCase) == -1 &&
			ret.RawText.IndexOf("</param>", StringComparison.InvariantCultureIgnoreCase) == -1 &&
			ret.RawText.IndexOf("<returns>", StringComparison.InvariantCultureIgnoreCase) == -1)// `/// <` is probably not a Visual Studio XML tag
			return null; //don't even try

		try
		{
			var doc = new XmlDocument();
			// A single root element lets several top-level tags load as one document; malformed
			// XML throws, and the catch returns null so the caller falls back to ParseData.
			doc.LoadXml("<comment>"+ret.RawText+"</comment>");

			// Only direct children are read, and a repeated param name overwrites the earlier
			// description.
			foreach(var element in doc.DocumentElement.OfType<XmlElement>())
				if(element.Name == "summary")
					ret.Summary = XmlElementToString(element);
				else if(element.Name == "param" && !element.GetAttribute("name").IsNullOrEmpty())
					ret.ParamDescriptions[element.GetAttribute("name")] = XmlElementToString(element);

			// XML that loads but holds neither summary nor param, such as only <returns>, also
			// yields null.
			if((ret.Summary != null || ret.ParamDescriptions.Count > 0))
				return ret; 
		}
		catch(Exception) {
			return null;
		}

		return null;
	}
}
