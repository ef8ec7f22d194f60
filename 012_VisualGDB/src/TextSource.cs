/*
 * Wraps an IVsTextLines buffer and the language service as an ILineSource, exposing the raw buffer
 * through TextBuffer.
 */
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

internal partial class TextSource : ILineSource
{
    private Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines;
    
    private DravidorLanguageService languageService;

    private readonly int length;

    public TextSource(DravidorLanguageService languageService, Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines)
    {
        this.languageService = languageService;
        this.textLines = textLines;
    }

    public object TextBuffer
    {
        get
        {
            return this.textLines;
        }
    }

    public string GetText()
    {
        // Returns the file path that the language service reports for the wrapped buffer, not the
        // buffer's contents.
        return this.languageService.GetFilePath(this.textLines);
    }

    public int Length2
    {
        get { return this.length; }
    }
}
