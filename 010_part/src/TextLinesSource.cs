/*
 * Exposes an IVsTextLines buffer as an ITextSource; GetText goes through of.h, and Length fetches
 * the full text again on every read.
 */
using System;

	class TextLinesSource : ITextSource
	{
		Microsoft.VisualStudio.TextManager.Interop.IVsTextLines srcLines;
		ServiceProvider of;
		public TextLinesSource(ServiceProvider of, Microsoft.VisualStudio.TextManager.Interop.IVsTextLines srcLines)
		{
			this.of = of;
			this.srcLines= srcLines;
		}
		public object Buffer
		{
			get { return srcLines; }
		}
		public string GetText()
		{
			return of.h(srcLines);
		}
		public int Length
		{
			get { return GetText().Length; }
		}
	}
