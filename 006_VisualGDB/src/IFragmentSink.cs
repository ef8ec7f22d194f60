/*
 * Receiver for batches of trace data fragments, pushed as arrays.
 */
using BSPEngine.Tracing;

public interface IFragmentSink
{
    void Push(DataFragment[] fragments);
}
