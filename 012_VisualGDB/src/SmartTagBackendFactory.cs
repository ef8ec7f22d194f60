/*
 * Creates the smart tag backend for a text buffer and publishes it in the buffer's property bag
 * under the IUniversalSmartTagBackend key, where a client on the same buffer can find it; each
 * buffer holds at most one backend under that key.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using GalleRio;

static class SmartTagBackendFactory
{
    public static object CreateBackend(ITextView view, Microsoft.VisualStudio.Text.ITextBuffer sourceBuffer)
    {
        // The backend is constructed before the existing entry is checked, so its constructor runs
        // even when null is returned.
        var mgr = new UniversalSmartTagBackend(view, sourceBuffer);
        if (sourceBuffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackend)))
        {
            var oldTagAssembly = sourceBuffer.Properties.GetProperty(typeof(IUniversalSmartTagBackend))?.GetType()?.Assembly;
            // A backend placed by a different assembly is left in place and this call returns
            // null; one from this assembly is replaced.
            if (oldTagAssembly != null && oldTagAssembly != System.Reflection.Assembly.GetExecutingAssembly())
                return null;
            sourceBuffer.Properties.RemoveProperty(typeof(IUniversalSmartTagBackend));
        }

        sourceBuffer.Properties.AddProperty(typeof(IUniversalSmartTagBackend), mgr);
        try
        {
            // A client that registered first is told about the new backend; exceptions it throws
            // are ignored so the backend is still returned.
            if (sourceBuffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackendClient)))
            {
                var client = sourceBuffer.Properties.GetProperty<IUniversalSmartTagBackendClient>(typeof(IUniversalSmartTagBackendClient));
                client?.OnBackendAvailable(mgr);
            }
        }
        catch
        { }

        return mgr;
    }
}
