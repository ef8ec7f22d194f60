/// <summary>
/// The object a debug engine bridge reports engine events to (passed to IDebugEngineBridge.Initialize).
/// </summary>
public interface EngineCallback
{
}
