using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A list of suggestions shown in a pop-up: the images the entries draw their icons from (an
/// entry's Id is its image's index) and the entries.
/// </summary>
public interface ISuggestionList
{
	IEnumerable ImageList { get; }

	IEnumerable<IProjectInfo> Items { get; }
}
