/// <summary>
/// Anything that exposes a read-only string through Label2.
/// </summary>
public interface INamed {
    string Label2 {
        get;
    }
}
