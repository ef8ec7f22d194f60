/// <summary>
/// The host process side that a debug engine bridge is initialized with (IDebugEngineBridge.Initialize).
/// </summary>
public interface EngineHost
{
}
