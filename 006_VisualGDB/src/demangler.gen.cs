/*
 * Wraps a native C++ name demangler that ships as two libraries, "demangle64" and "demangle", and
 * picks one by process pointer size. Create runs one sample demangle as a self-test and returns
 * null if the output differs or the library call throws. Demangle sends only underscore-prefixed
 * names to native code. It copies the returned ANSI string and then frees the native buffer with
 * the same library that allocated it.
 */
using System;
using System.Runtime.InteropServices;

public class NameDemangler
{
    public static NameDemangler Create()
    {
        try
        {
            NameDemangler demangler = new NameDemangler();
            if (demangler.Demangle("_ZN3foo3barEv") != "foo::bar()")
            {
                return null;
            }
            return demangler;
        }
        catch
        {
            return null;
        }
    }
    private NameDemangler()
    {
    }
    public string Demangle(string _m)
    {
        try
        {
            // IntPtr.Size is 8 in a 64-bit process, so the 64-bit library is used there and the
            // 32-bit one otherwise.
            bool is64Bit = IntPtr.Size == sizeof(int) * 2;
            if (_m == null)
            {
                return null;
            }
            // Names that do not start with "_", or that already contain "::", are returned
            // unchanged. For example, "main" comes back as "main".
            if (!_m.StartsWith("_") || _m.Contains("::"))
            {
                return _m;
            }
            IntPtr demangled = is64Bit ? NativeDemangler64.DemangleCXXName2(_m) : NativeDemangler32.DemangleCXXName2(_m);
            if (demangled == IntPtr.Zero)
            {
                return null;
            }
            // The text is copied into a managed string before the native buffer is released, so
            // the buffer is never read after being freed.
            string result = Marshal.PtrToStringAnsi(demangled);
            if (is64Bit)
            {
                NativeDemangler64.FreeDemangledCXXName(demangled);
            }
            else
            {
                NativeDemangler32.FreeDemangledCXXName(demangled);
            }
            // An empty demangling becomes null, so callers such as DemangleSymbol keep the
            // original name.
            if (result == "")
            {
                result = null;
            }
            return result;
        }
        catch
        {
            return null;
        }
    }
    private static class NativeDemangler64
    {
        [DllImport("demangle64", EntryPoint = "DemangleCXXName2", CharSet = CharSet.Ansi)]
        public static extern IntPtr DemangleCXXName2(string _m);
        [DllImport("demangle64", EntryPoint = "FreeDemangledCXXName")]
        public static extern void FreeDemangledCXXName(IntPtr _m);
    }
    private static class NativeDemangler32
    {
        [DllImport("demangle", EntryPoint = "DemangleCXXName2", CharSet = CharSet.Ansi)]
        public static extern IntPtr DemangleCXXName2(string _m);
        [DllImport("demangle", EntryPoint = "FreeDemangledCXXName")]
        public static extern void FreeDemangledCXXName(IntPtr _m);
    }
}
