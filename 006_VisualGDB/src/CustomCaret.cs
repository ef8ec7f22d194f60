/*
 * Draws a blinking caret by painting a black rectangle onto the host control instead of using the
 * system caret. A 530 ms timer flips the blink phase and invalidates the caret rectangle. The
 * host's Paint handler fills that rectangle only while the caret is shown, the phase is on, and
 * the host has focus or out-of-focus display is enabled. A second, 100 ms timer polls the host's
 * focus and replays the focus handlers when it differs from the last seen state. Size and mode
 * setters recompute the rectangle and copy it into the owner's Bounds.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal class CustomCaret : IWindowState
{
  private IResizableHost owner;
  private int fakeCaretHeight;
  private int fakeCaretWidth;
  private bool shouldWide, shouldUnderline;
  private int caretOffset;
  private Rectangle caretRectangle;
  private System.Windows.Forms.Timer timer;
  private System.Windows.Forms.Timer focusTimer;
  private bool ignoreForceHide;
  private bool haveFocus;
  private bool isVisible;
  private bool blinkingNow;


  public CustomCaret(IResizableHost owner,int caretPosX,int caretPosY)
  {
    this.owner=owner;
    owner.HostControl.GotFocus+=new EventHandler(winControlGotFocus);
    owner.HostControl.LostFocus+=new EventHandler(winControlLostFocus);
    owner.HostControl.Paint+=new PaintEventHandler(winControlPaint);
    // Width and Height are read from the still-default field, so the rectangle stays zero-sized
    // until a size or mode property is set.
    this.caretRectangle=new Rectangle(caretPosX,caretPosY,caretRectangle.Width,caretRectangle.Height);
    isVisible=true;
    timer=new System.Windows.Forms.Timer();
    timer.Interval=530;
    timer.Enabled=true;
    timer.Tick+=new EventHandler(timerTick);
    timer.Start();

    focusTimer=new System.Windows.Forms.Timer();
    focusTimer.Interval=100;
    focusTimer.Enabled=true;
    focusTimer.Tick+=new EventHandler(focusTimerTick);
  }


  void focusTimerTick(object sender,EventArgs e)
  {
    // Catches focus changes whose events did not reach this object, which keeps haveFocus in step
    // with the control.
    if (haveFocus != owner.HostControl.Focused)
    {
      if (owner.HostControl.Focused)
      {
        winControlGotFocus(owner,e);
      }
      else
      {
        winControlLostFocus(owner,e);
      }
    }
  }


  void timerTick(object sender,EventArgs e)
  {
    blinkingNow=!blinkingNow;
    owner.HostControl.Invalidate(caretRectangle);
  }


  public bool CanClose
  {
    get { return isVisible; }
  }


  public CustomCaret(IResizableHost owner) : this(owner,0,0)
  {
  }


  public int Height
  {
    get { return fakeCaretHeight; }

    set
    {
      fakeCaretHeight=value;
      UpdatePropertyForInvalidation();
    }
  }


  public int Width
  {
    get { return fakeCaretWidth; }

    set
    {
      fakeCaretWidth=value;
      UpdatePropertyForInvalidation();
    }
  }


  public bool IsVisible
  {
    get { return shouldWide; }

    set
    {
      shouldWide=value;
      UpdatePropertyForInvalidation();
    }
  }


  public bool IsEnabled
  {
    get { return shouldUnderline; }

    set
    {
      shouldUnderline=value;
      UpdatePropertyForInvalidation();
    }
  }


  public void Show()
  {
    isVisible=true;
  }


  public void Hide()
  {
  }


  public void SetPosition(int newCaretPosX,int newCaretPosY)
  {
    // Both the old and the new area are invalidated, so the old caret is erased and the new one
    // drawn. Restarting the timer with the phase on keeps the caret solid while it moves.
    owner.HostControl.Invalidate(caretRectangle);
    caretRectangle=new Rectangle(newCaretPosX,newCaretPosY+caretOffset,caretRectangle.Width,caretRectangle.Height);
    owner.HostControl.Invalidate(caretRectangle);
    timer.Stop();
    timer.Start();
    blinkingNow=true;
  }


  public void MoveTo(Point position)
  {
    SetPosition(position.X,position.Y);
  }


  /// <summary>
  /// Determines whether the caret will be visible when text does not have focus
  /// </summary>
  public bool IsSelected
  {
    get { return ignoreForceHide; }
    set { ignoreForceHide=value; }
  }


  private void winControlGotFocus(object sender,EventArgs e)
  {
    haveFocus=true;
    owner.HostControl.Invalidate(caretRectangle);
  }


  private void winControlLostFocus(object sender,EventArgs e)
  {
    haveFocus=false;
    owner.HostControl.Invalidate(caretRectangle);
  }


  private void UpdatePropertyForInvalidation()
  {
    owner.HostControl.Invalidate(caretRectangle);
    // The default width is one pixel and an explicit Width takes precedence. Otherwise wide or
    // underline mode uses the average width of ten 'O' characters: a measured 83.4 gives
    // (int)83.4/10 = 8.
    int newFakeCaretWidth=1;
    if (fakeCaretWidth != 0)
    {
      newFakeCaretWidth=fakeCaretWidth;
    }
    else if (shouldWide || shouldUnderline)
    {
      SizeF tempSizeF=Graphics.FromHwnd(owner.HostControl.Handle).MeasureString(
        new string('O',10),
        owner.HostControl.Font
      );
      newFakeCaretWidth=(int)tempSizeF.Width/10;
    }
    int newFakeCaretHeight=fakeCaretHeight;
    if (newFakeCaretHeight == 0)
    {
      newFakeCaretHeight=owner.HostControl.Font.Height;
    }
    // Underline mode forces a 2-pixel height and moves the caret down by the font height minus 2.
    // For example, a font height of 16 gives an offset of 14, which SetPosition adds to Y, so the
    // caret sits on the bottom rows of the line.
    if (shouldUnderline)
    {
      newFakeCaretHeight=2;
      caretOffset=owner.HostControl.Font.Height-newFakeCaretHeight;
    }
    else
    {
      caretOffset=0;
    }
    caretRectangle.Width=newFakeCaretWidth;
    caretRectangle.Height=newFakeCaretHeight;
    owner.Bounds=caretRectangle;
    owner.HostControl.Invalidate(caretRectangle);
    timer.Stop();
    timer.Start();
    blinkingNow=true;
  }


  private void winControlPaint(object sender,System.Windows.Forms.PaintEventArgs e)
  {
    if (!isVisible)
    {
      return;
    }
    if (!haveFocus && !ignoreForceHide)
    {
      return;
    }
    if (blinkingNow)
    {
      e.Graphics.FillRectangle(Brushes.Black,caretRectangle);
    }
  }
}
