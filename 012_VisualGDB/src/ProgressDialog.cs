/*
 * Dialog that closes itself once a given task finishes. It starts with an empty region, so it is
 * invisible, and becomes visible only if the task outlasts the timer threshold. OnShown awaits the
 * task, ignores any failure, marks completion and closes. IsClosing becomes true only when the
 * form closes before the task completed.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class ProgressDialog : Form
{
  private System.Threading.CancellationTokenSource cancellationSource;
  private System.Threading.Tasks.Task task;
  DateTime createdAt;
  bool completed;
  bool closing;
  public ProgressDialog(Task task, string text, System.Threading.CancellationTokenSource cancellationSource)
  {
    InitializeComponent();
    this.task = task;
    label1.Text = text;
    this.cancellationSource = cancellationSource;
    this.Region = new System.Drawing.Region(default(System.Drawing.Rectangle));
    createdAt = DateTime.Now;
  }

  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
  }

  protected override async void OnShown(EventArgs e)
  {
    base.OnShown(e);
    try
    {
      await task;
    }
    catch (Exception)
    {
      // The caller still holds the task and can observe its outcome.
    }
    completed = true;
    Close();
  }

  private void timer1_Tick(object sender, EventArgs e)
  {
    // The designer's timer ticks every 300 ms: the first tick at 300 ms is below 500 and does
    // nothing, so the dialog appears at the second tick, about 600 ms in.
    if ((DateTime.Now - createdAt).TotalMilliseconds > 500)
    {
      timer1.Enabled = false;
      this.Region = null;
    }
  }

  public bool IsClosing
  {
    get
    {
      return closing;
    }
    private set
    {
      closing = value;
    }
  }
  protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
  {
    if ((!completed))
      IsClosing = true;
    base.OnClosing(e);
  }
}
