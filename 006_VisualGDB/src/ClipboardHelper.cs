/*
 * Reads and writes Unicode text on the Windows clipboard by calling User32 and kernel32 directly.
 * Each public method opens the clipboard for the given owner window, does one read or write, and
 * closes the clipboard in a finally block, so it is released even when a step fails. GetText
 * reports every failure as null, while SetText throws InvalidOperationException with the Win32
 * error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Contains global methods for handling windows clipboard processing
/// </summary>
public class ClipboardHelper
{

  /// <summary>
  /// Standard clipboard format identifiers; the methods below use only UnicodeText.
  /// </summary>
  private enum ClipboardFormat : uint
  {
    Text = 1,
    Bitmap = 2,
    MetafilePict = 3,
    Sylk = 4,
    Dif = 5,
    Tiff = 6,
    OemText = 7,
    Dib = 8,
    Palette = 9,
    PenData = 10,
    Riff = 11,
    Wave = 12,
    UnicodeText = 13,
    EnhMetafile = 14,
    HDrop = 15,
    Locale = 16,
    DibV5 = 17,
    OwnerDisplay = 128,
    DspText = 129,
    DspBitmap = 130,
    DspMetafilePict = 131,
    DspEnhMetafile = 142,
  }

  [DllImport("User32.dll",SetLastError=true)]
  private static extern bool OpenClipboard(IntPtr hWndNewOwner);

  [DllImport("User32.dll",SetLastError=true)]
  private static extern bool EmptyClipboard();

  [DllImport("User32.dll",SetLastError=true)]
  private static extern bool CloseClipboard();

  [DllImport("kernel32.dll")]
  private static extern bool GlobalUnlock(IntPtr hMem);

  [DllImport("kernel32.dll")]
  private static extern IntPtr GlobalLock(IntPtr hMem);

  [DllImport("User32.dll")]
  private static extern IntPtr GetClipboardData(uint uFormat);

  [DllImport("User32.dll")]
  private static extern IntPtr SetClipboardData(uint uFormat,IntPtr data);


  /// <summary>
  /// Returns the currently available text in the clipboard
  /// </summary>
  /// <param name="ownerHWnd">Valid window handle if need be</param>
  /// <returns>Available text; null if none is available</returns>
  public static string GetText(IntPtr ownerHWnd)
  {
    IntPtr hGlobal=IntPtr.Zero;
    // Opening fails while another window holds the clipboard, and this method then returns null
    // instead of throwing.
    if (!OpenClipboard(ownerHWnd))
    {
      return null;
    }
    try
    {
      // The returned handle stays owned by the clipboard, so this method locks and unlocks it but
      // never frees it.
      IntPtr rawData=GetClipboardData((uint)ClipboardFormat.UnicodeText);
      if (rawData == IntPtr.Zero)
      {
        return null;
      }
      // GlobalLock yields a pointer to the text, and PtrToStringUni copies it up to the
      // terminating null into a managed string before finally unlocks it.
      hGlobal=GlobalLock(rawData);
      return System.Runtime.InteropServices.Marshal.PtrToStringUni(hGlobal);
    }
    finally
    {
      if (hGlobal != IntPtr.Zero)
      {
        GlobalUnlock(hGlobal);
      }
      CloseClipboard();
    }
  }


  /// <summary>
  /// Sets the currently available text in the clipboard
  /// </summary>
  /// <param name="ownerHWnd">Valid window handle if any</param>
  /// <param name="text">Text to set</param>
  public static void SetText(IntPtr ownerHWnd,string text)
  {
    if (!OpenClipboard(ownerHWnd))
    {
      throw new InvalidOperationException("Cannot open clipboard, error "+System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString());
    }
    try
    {
      if (!EmptyClipboard())
      {
        throw new InvalidOperationException("EmptyClipboard() failed, error "+System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString());
      }
      // Null is stored as an empty string, so a successful call always leaves text on the
      // clipboard.
      if (text == null)
      {
        text="";
      }
      // StringToHGlobalUni allocates a null-terminated UTF-16 copy. Once SetClipboardData succeeds
      // the system owns that memory, so this method frees it only on failure.
      IntPtr hGlobal=System.Runtime.InteropServices.Marshal.StringToHGlobalUni(text);
      if (SetClipboardData((uint)ClipboardFormat.UnicodeText,hGlobal) == IntPtr.Zero)
      {
        System.Runtime.InteropServices.Marshal.FreeHGlobal(hGlobal);
        throw new InvalidOperationException("Cannot set clipboard data, error"+System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString());
      }
    }
    finally
    {
      CloseClipboard();
    }
  }
}
