/*
 * Declares build message categories and a callback that receives each raw build output line.
 */
namespace VisualGDB.Builder
{
    public enum BuildMessageType
    {
        Invalid,
        Error,
        InternalCompilerError,
        Warning,
        Note,
        InclusionPoint
    }

    public interface IBuildCallbacks
    {
        void LineReceived(string rawLine);
    }
}
