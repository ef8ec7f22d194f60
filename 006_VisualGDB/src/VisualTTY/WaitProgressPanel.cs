using System;
using System.Drawing;
using System.Windows.Forms;

namespace VisualTTY
{
    /// <summary>
    /// Shown in a dialog while a background operation runs: a line of text, a running progress
    /// bar (when IsProgressBar is set) and an Abort button that raises Abort.
    /// </summary>
    public class WaitProgressPanel : UserControl
    {
        readonly Label m_Info = new Label { AutoEllipsis = true, Dock = DockStyle.Top, Height = 18 };
        readonly ProgressBar m_Progress = new ProgressBar { Style = ProgressBarStyle.Marquee, Height = 18, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        readonly Button m_Abort = new Button { Text = "Abort", Width = 75, Height = 23, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };

        /// <summary>
        /// Raised when the user presses Abort.
        /// </summary>
        public event EventHandler Abort;

        public WaitProgressPanel()
        {
            Controls.Add(m_Progress);
            Controls.Add(m_Abort);
            Controls.Add(m_Info);
            m_Abort.Click += (s, e) => Abort?.Invoke(this, e);
            LayOut();
        }

        public string Info
        {
            get { return m_Info.Text; }
            set { m_Info.Text = value; }
        }

        /// <summary>
        /// Without the progress bar only the text and the Abort button are shown.
        /// </summary>
        public bool IsProgressBar
        {
            get { return m_Progress.Visible; }
            set { m_Progress.Visible = value; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayOut();
        }

        /// <summary>
        /// The button sits in the bottom right corner and the bar takes the rest of the bottom row.
        /// </summary>
        void LayOut()
        {
            m_Abort.Location = new Point(ClientSize.Width - m_Abort.Width, ClientSize.Height - m_Abort.Height);
            m_Progress.Location = new Point(0, m_Abort.Top + (m_Abort.Height - m_Progress.Height) / 2);
            m_Progress.Width = Math.Max(0, m_Abort.Left - 6);
        }
    }
}
