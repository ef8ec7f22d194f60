/*
 * Log view that appends text to its buffer under a lock, then refreshes the layout and scrolls to
 * the last line. Small bursts refresh at once, and larger ones are left to a 200 ms timer.
 */
using System;
using System.Threading;
using Timer=System.Windows.Forms.Timer;

public class FastLogBox : ConsoleTextOperations
{
  private const int MaxLinesToAddInOneGo=10;

  private int queuedLinesCount;
  private System.ComponentModel.IContainer components;
  private Timer timer;
  object lockObject=new object();

  public FastLogBox()
  {
    InitializeComponent();
  }


  private void displayTimerTick()
  {
    lock (lockObject)
    {
      ResetLayout();
    }
    MoveToLastLine(true);
  }


  /// <summary>
  /// Adds a line to the logging text box
  /// </summary>
  /// <param name="text">Text to add</param>
  public void Append(string text)
  {
    lock (lockObject)
    {
      TextBuffer.AppendText(text);
    }
    // Appends one to ten since the last reset refresh at once. From the eleventh on only the
    // counter grows, and the next tick while the box is visible resets it and does a single
    // refresh.
    if (Interlocked.Increment(ref queuedLinesCount)>MaxLinesToAddInOneGo)
    {
      return;
    }

    if (InvokeRequired)
    {
      // Calls from other threads are queued onto the control's UI thread.
      BeginInvoke(new System.Threading.ThreadStart(displayTimerTick));
    }
    else
    {
      displayTimerTick();
    }
  }


  private void OnTimerTick(object sender,EventArgs e)
  {
    if (!Visible)
    {
      return;
    }
    if (Interlocked.Exchange(ref queuedLinesCount,0) >= MaxLinesToAddInOneGo)
    {
      displayTimerTick();
    }
  }


  protected override void Dispose(bool disposing)
  {
    if (disposing && components != null)
    {
      components.Dispose();
    }
    base.Dispose(disposing);
  }


  private void InitializeComponent()
  {
    this.components=new System.ComponentModel.Container();
    this.timer=new Timer(this.components);
    this.SuspendLayout();
    this.timer.Enabled=true;
    this.timer.Interval=200;
    this.timer.Tick+=new EventHandler(this.OnTimerTick);
    this.AutoScaleDimensions=new System.Drawing.SizeF(10F,18F);
    this.MarginsHidden=true;
    this.Name="FastLogBox";
    this.ReadOnly=true;
    this.ResumeLayout(false);
  }
}
