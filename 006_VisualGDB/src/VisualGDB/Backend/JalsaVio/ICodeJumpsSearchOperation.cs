/*
 * Represents one search on a plane. It exposes progress, a message, found references and relations
 * and SearchCompleted, and notifies property changes for them. It also gives the font and size for
 * drawing source code, and the search can be cancelled or converted to a background search.
 */
using System;
using VisualGDB.Backend.JalsaVio.CodeJumps;

namespace VisualGDB.Backend.JalsaVio
{
	public interface ICodeJumpsSearchOperation : System.ComponentModel.INotifyPropertyChanged
	{
		void Cancel();
		System.Windows.Media.Typeface SourceCodeFont { get; }
		double SourceCodeFontSize { get; }
		ICodeJumpPlane Plane { get; }
		ProgressRecord Progress { get; }
		MessageRecord Message { get; }
		FoundReferences References { get; }
		FoundRelations Relations { get; }
		bool SearchCompleted { get; }
		void ConvertToBackground();
	}
}
