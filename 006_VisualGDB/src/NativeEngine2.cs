/// <summary>
/// Declares P/Invoke entry points into the CppEngineCoreK native library for engine initialization
/// and performance statistics; each returns a pointer and fills an out struct.
/// </summary>
public class NativeEngine2 {
    [System.Runtime.InteropServices.DllImportAttribute("CppEngineCoreK", EntryPoint="InitializeEngine")]
    public static extern System.IntPtr InitializeEngine(out EngineInitInfo engineInfo);

    [System.Runtime.InteropServices.DllImportAttribute("CppEngineCoreK", EntryPoint="GetPerformanceStatistics")]
    public static extern System.IntPtr GetPerformanceStatistics(out IdHolder stats);
}
