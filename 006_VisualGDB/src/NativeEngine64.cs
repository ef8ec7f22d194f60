/// <summary>
/// Declares the same two P/Invoke entry points as the 32-bit binding, but bound to the
/// CppEngineCoreK64 native library.
/// </summary>
public class NativeEngine64 {
    [System.Runtime.InteropServices.DllImportAttribute("CppEngineCoreK64", EntryPoint="InitializeEngine")]
    public static extern System.IntPtr InitializeEngine(out EngineInitInfo engineInfo);

    [System.Runtime.InteropServices.DllImportAttribute("CppEngineCoreK64", EntryPoint="GetPerformanceStatistics")]
    public static extern System.IntPtr GetPerformanceStatistics(out IdHolder stats);
}
