/*
 * Fixes an ELF file in place: sections whose addresses fall inside a program segment's memory
 * image while their file bytes lie outside that segment's file range get a load address derived
 * from the segment, and the program table is rebuilt. Debug-range patches from KeilElfPatcher are
 * then applied, with their failures only logged, and the file is saved only if either step changed
 * something.
 */
using MeldeTia.Tools;
using System;

internal static class SectionFixer
{
  /// <summary>
  /// Tests containment, not overlap: (0x100, 0x20) inside (0x100, 0x40) is true, while (0xF0, 0x20)
  /// is false.
  /// </summary>
  private static bool AreOverlapping(ulong startByte, ulong byteCount, ulong skipStartByte, ulong skipByteCount)
  {
    if (startByte >= skipStartByte && startByte + byteCount <= skipStartByte + skipByteCount)
      return true;
    return false;
  }

  public static void FixKeilSections(string elfPath)
  {
    var elfFile = new ElfFile(elfPath, null);
    var overlappingFlashRegions = 0;
    foreach (var header in (elfFile.ProgramHeaders?.Headers).EnsureNotNull())
    {
      foreach (var section in elfFile.Sections)
      {
        if (section.Header.IsAlloc && section.Header.HasInitData && AreOverlapping(section.Header.VirtualAddress, section.Header.OnDiskSize, header.VirtualAddress, header.FileSize)
            && !AreOverlapping(section.Header.SectionOffsetInFile, section.Header.OnDiskSize, header.FileOffset, header.FileSize))
        {
          // Segment physical base plus the section's offset in the segment: VA 0x20000010 in a
          // segment at VA 0x20000000 with PA 0x08004000 gives 0x08004010.
          section.ElfPhysicalAddress = section.Header.VirtualAddress - header.VirtualAddress + header.PhysicalAddress;
          overlappingFlashRegions++;
        }
      }
    }

    bool rebuildNeeded = false;
    if (overlappingFlashRegions > 0)
    {
      foreach (var section in elfFile.Sections)
        section.AssignedSegment = null;
      Logger.Log3.DebugTrace($"Found {overlappingFlashRegions} Keil-style section(s) in {elfPath} that will not be loaded by GDB. Rebuilding the program table...");
      rebuildNeeded = true;
    }

    try
    {
      var patches = KeilElfPatcher.ReadPatches(elfPath);
      // Covers both a null result and the empty array returned for 64-bit files.
      if (!patches.IsNullOrEmpty())
      {
        KeilElfPatcher.ApplyPatches(elfFile, patches);
        rebuildNeeded = true;
      }
    }
    catch (Exception ex)
    {
      Logger.Log3.LogException(ex, "failed to fix Keil-specific errors in " + elfPath);
    }

    if (rebuildNeeded)
      elfFile.Save(null);
  }
}
