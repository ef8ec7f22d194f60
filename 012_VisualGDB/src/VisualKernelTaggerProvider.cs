/*
 * Exports a smart tag tagger provider that hands buffers of one C/C++ content type to the shared
 * backend factory.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using GalleRio;

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TagType(typeof(SpanSmartTag))]
public class VisualKernelTaggerProvider : IViewTaggerProvider
{
    public Microsoft.VisualStudio.Text.Tagging.ITagger<T> CreateTagger<T>(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer) 
        where T : ITag
    {
        try
        {
            string contentType = buffer.ContentType.TypeName;
            // The export covers all text, but only this one C/C++ content type gets a tagger.
            if (contentType != "C/C++ (VisualKernel)")
                return null;
            
            // A null from the factory, a T the backend does not implement, or any exception all
            // mean that this view gets no tagger.
            return SmartTagBackendFactory.CreateBackend(textView, buffer) as ITagger<T>;
        }
        catch
        {
            return null;
        }
    }
}
