/*
 * Loads symbols for a module, formats addresses to the target pointer width, and reads target
 * memory. Memory reads mask the address to the pointer width and shorten any range that would wrap
 * past the top of the address space. They then try a read hook before one of three read paths
 * chosen by settings.
 */
using System;
using MeldeTia;
using Microsoft.Win32.SafeHandles;
using MeldeTia.Tools;

public partial class DebuggerSession : GdbSessionBase
{
    public virtual bool TryLoadSymbols(MiSession.Symbol mm)
    {
        string path;
        MiResponse inf;
        if (mm == null || mm.FileName == null)
        {
            return false;
        }

        // Backslashes become forward slashes before the path is handed to the debugger.
        path = mm.FileName.Replace('\\', '/');
        inf = this.ExecuteCliCommand(string.Concat("sharedlibrary ", PathHelper.EscapeSpaces(path)), new object[0]);
        if (inf != null && inf.Succeeded)
        {
            return true;
        }

        // Reached when sharedlibrary returned null or did not succeed.
        inf = this.ExecuteCliCommand("add-symbol-file {0}", new object[1] { path });
        if (inf == null)
        {
            return false;
        }
        return inf.Succeeded;
    }

    public override string FormatAddress (ulong n, int pad = 0)
    {
      int pointerSize = PrimitiveTypes?.PointerSize ?? 8;
      int defaultPad = pointerSize * 2;

      ulong mask = pointerSize == 8 ? ulong.MaxValue : (1ul << pointerSize * 8) - 1;

      // With 4-byte pointers, a sign-extended 0xFFFFFFFF80000000 has all upper bits set and is cut
      // to 0x80000000.
      if ((n & ~mask) == ~mask)
        n = n & mask;

      return string.Format ("0x{0:x" + Math.Max (defaultPad, pad).ToString () + "}", n);
    }

    public bool ExamineMemoryWithX { get { return Settings.ExamineMemoryWithXCommand; } set { Settings.ExamineMemoryWithXCommand = value; } }

    public byte [] ReadTrimmedMemory (ulong addr, int size, out uint code)
    {
      byte [] buf;
      code = 0;

      ulong mask = ulong.MaxValue;
      if (PrimitiveTypes.PointerSize > 0 && PrimitiveTypes.PointerSize < 8)
        mask = (1ul << PrimitiveTypes.PointerSize * 8) - 1;

      addr &= mask;
      if ((addr + (uint)size & mask) < addr)
      {
        // With 4-byte pointers, addr 0xFFFFFFF0 and size 0x20 wrap to 0x10, so size becomes 0x10.
        var msize0 = (int)(mask - (addr & mask)) + 1;
        if (msize0 < 0 || msize0 > size)
        {
          LogError ("Invalid trimmed memory read size: " + msize0.ToString ());
          return null;
        }
        size = msize0;
      }

      buf = readHook?.ReadMemory (this, addr, size);
      if (buf != null)
        return buf;

      // Byte-level commands take priority over the x command, which in turn takes priority over
      // the data read.
      if (Settings.Features.ByteLevelMemoryCommandsAvailable)
        return ReadMemoryBytes (addr, size, out code);

      if (Settings.ExamineMemoryWithXCommand)
        return ReadMemory (addr, size);

      return ReadMemoryData (addr, size);
    }
}
