/*
 * Drives the Win32 system caret for a host control. The caret exists only between CreateCaret and
 * DestroyCaret, and its size is fixed at creation. The focus handlers, Show, Hide and every size
 * or mode setter therefore destroy it and create it again as needed. caretCreated tracks whether a
 * caret exists, needToShowCaret whether the host has focus, and isVisible whether Show or Hide was
 * called last.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

internal class NativeCaret : IWindowState
{
  [DllImport("User32")]
  static extern bool CreateCaret(IntPtr hWnd,IntPtr hBitmap,int nWidth,int nHeight);

  [DllImport("User32",SetLastError=true)]
  static extern bool ShowCaret(IntPtr hWnd);

  [DllImport("User32")]
  static extern bool DestroyCaret();

  [DllImport("User32")]
  static extern bool SetCaretPos(int X,int Y);


  private Control hostControl;
  private int caretPosZ, caretPosY;
  private int caretWidth, caretHeight;
  private bool shouldWide, shouldUnderline;
  private bool needToShowCaret, caretCreated;
  private bool showOutOfFocus;
  /// <summary>
  /// Y offset used in underline mode to move the caret to the bottom of the line; every SetCaretPos
  /// call adds it.
  /// </summary>
  private int underlineOffset;
  private bool isVisible;
  private bool retryingShow;


  public NativeCaret(IResizableHost host,int caretPosZ,int caretPosY)
  {
    hostControl=host.HostControl;
    hostControl.GotFocus+=new EventHandler(hostControlOnGotFocus);
    hostControl.LostFocus+=new EventHandler(hostControlOnLostFocus);
    this.caretPosZ=caretPosZ;
    this.caretPosY=caretPosY;
    underlineOffset=0;
    isVisible=true;
  }


  public NativeCaret(IResizableHost host) : this(host,0,0)
  {
  }


  public bool CanClose
  {
    get { return isVisible; }
  }


  public int Height
  {
    get { return caretHeight; }

    set
    {
      caretHeight=value;
      MayUpdateCaret();
    }
  }


  public int Width
  {
    get { return caretWidth; }

    set
    {
      caretWidth=value;
      MayUpdateCaret();
    }
  }


  public bool IsVisible
  {
    get { return shouldWide; }

    set
    {
      shouldWide=value;
      MayUpdateCaret();
    }
  }


  public bool IsEnabled
  {
    get { return shouldUnderline; }

    set
    {
      shouldUnderline=value;
      MayUpdateCaret();
    }
  }


  public void Show()
  {
    if (isVisible)
    {
      return;
    }
    // isVisible starts true, so a first Show call returns early. A caret is created only while the
    // host has focus.
    isVisible=true;
    if (needToShowCaret)
    {
      CreateAndShowCaret();
    }
  }


  public void Hide()
  {
    if (!isVisible)
    {
      return;
    }
    isVisible=false;
    if (caretCreated)
    {
      DestroyCaret();
      caretCreated=false;
    }
  }


  public void SetPosition(int caretPosZ,int caretPosY)
  {
    this.caretPosZ=caretPosZ;
    this.caretPosY=caretPosY;
    if (caretCreated)
    {
      // Only an existing caret is moved. Otherwise the position is stored, and CreateAndShowCaret
      // applies it later.
      SetCaretPos(
        this.caretPosZ,
        this.caretPosY+underlineOffset
      );
    }
  }


  public void MoveTo(Point position)
  {
    SetPosition(position.X,position.Y);
  }


  /// <summary>
  /// Okresla, czy kursor bedzie widoczny, gdy tekst nie posiada focusu
  /// </summary>
  public bool IsSelected
  {
    get { return showOutOfFocus; }

    set
    {
      showOutOfFocus=value;
      // Turning this on creates the caret even without focus. Turning it off removes the caret
      // only when the host is unfocused.
      if (value)
      {
        if (isVisible)
        {
          CreateAndShowCaret();
        }
        return;
      }
      else
      {
        if (!value && !needToShowCaret && caretCreated)
        {
          if (caretCreated)
          {
            DestroyCaret();
          }
          caretCreated=false;
        }
      }
    }

  }


  private void hostControlOnGotFocus(object sender,EventArgs e)
  {
    needToShowCaret=true;
    if (isVisible)
    {
      CreateAndShowCaret();
    }
  }


  private void hostControlOnLostFocus(object sender,EventArgs e)
  {
    needToShowCaret=false;
    if (!showOutOfFocus)
    {
      if (caretCreated)
      {
        DestroyCaret();
      }
      caretCreated=false;
    }
  }


  private void MayUpdateCaret()
  {
    // Any change destroys the caret and recreates it only while the host is focused and the caret
    // not hidden.
    if (caretCreated)
    {
      DestroyCaret();
    }
    caretCreated=false;
    if (needToShowCaret && isVisible)
    {
      CreateAndShowCaret();
    }
  }


  private void CreateAndShowCaret()
  {
    if (!caretCreated)
    {
      // A zero width is passed to CreateCaret, which then uses the system window-border width.
      // Wide or underline mode uses a tenth of the width of ten 'O' characters, so a measured 90.7
      // gives 9.
      int newCaretWidth=0;
      if (caretWidth != 0)
      {
        newCaretWidth=caretWidth;
      }
      else if (shouldWide || shouldUnderline)
      {
        SizeF tempSizeF=Graphics.FromHwnd(hostControl.Handle).MeasureString(
          new string('O',10),
          hostControl.Font
        );
        newCaretWidth=(int)tempSizeF.Width/10;
      }

      int newCaretHeight=this.caretHeight;
      if (newCaretHeight == 0)
      {
        newCaretHeight=hostControl.Font.Height;
      }
      if (shouldUnderline)
      {
        // For example, a font height of 13 gives a 2-pixel caret offset by 11.
        newCaretHeight=2;
        underlineOffset=hostControl.Font.Height-newCaretHeight;
      }
      else
      {
        underlineOffset=0;
      }
      CreateCaret(hostControl.Handle,IntPtr.Zero,newCaretWidth,newCaretHeight);
      SetCaretPos(caretPosZ,this.caretPosY+underlineOffset);
      caretCreated=true;
    }

    // If ShowCaret fails, the caret is rebuilt and shown again. The retry happens only once, so
    // a caret that keeps failing to show is left destroyed.
    if (!ShowCaret(hostControl.Handle))
    {
      DestroyCaret();
      caretCreated=false;
      if (!retryingShow)
      {
        retryingShow=true;
        try
        {
          CreateAndShowCaret();
        }
        finally
        {
          retryingShow=false;
        }
      }
    }
  }
}
