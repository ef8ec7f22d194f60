using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The button row at the bottom of a wizard: Back, Next, Finish and Cancel, with the current
/// page's message on the left. SetState enables the buttons for the page's position and state.
/// </summary>
public class WizardButtons : UserControl
{
	public enum ButtonAction
	{
		Cancel,
		Prev,
		Next,
		Finish,
	}

	public delegate void ButtonClickHandler(WizardButtons sender, ButtonAction buttonCode);

	public event ButtonClickHandler ButtonClicked;

	readonly Label _Message = new Label();
	readonly Button _Prev = new Button();
	readonly Button _Next = new Button();
	readonly Button _Finish = new Button();
	readonly Button _Cancel = new Button();

	public WizardButtons()
	{
		_Message.AutoEllipsis = true;
		_Message.ForeColor = Color.DarkRed;
		_Message.TextAlign = ContentAlignment.MiddleLeft;
		_Message.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;

		AddButton(_Prev, "< &Back", ButtonAction.Prev);
		AddButton(_Next, "&Next >", ButtonAction.Next);
		AddButton(_Finish, "&Finish", ButtonAction.Finish);
		AddButton(_Cancel, "Cancel", ButtonAction.Cancel);
		Controls.Add(_Message);
		Size = new Size(640, 44);
	}

	void AddButton(Button button, string text, ButtonAction action)
	{
		button.Text = text;
		button.Size = new Size(80, 25);
		button.Anchor = AnchorStyles.Right | AnchorStyles.Top;
		button.Click += (s, e) => ButtonClicked?.Invoke(this, action);
		Controls.Add(button);
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
		int top = (ClientSize.Height - 25) / 2;
		int x = ClientSize.Width - 8;
		foreach (var button in new[] { _Cancel, _Finish, _Next, _Prev })
		{
			x -= button.Width;
			button.Location = new Point(x, top);
			x -= 6;
		}
		_Message.SetBounds(8, 0, Math.Max(0, x - 8), ClientSize.Height);
	}

	public Button NextButton => _Next;

	public new Button CancelButton => _Cancel;

	/// <summary>
	/// The message of the current page (why it cannot be completed yet); null for none.
	/// </summary>
	public string StateMessage
	{
		get => _Message.Text;
		set => _Message.Text = value ?? "";
	}

	/// <summary>
	/// Back is offered after the first page, Next before the last one unless the page has a
	/// message, and Finish unless the page has a message or a later page still needs completing.
	/// </summary>
	public void SetState(bool atFirst, bool atLast, bool pageHasMessage, bool laterPagesIncomplete)
	{
		_Prev.Enabled = !atFirst;
		_Next.Enabled = !atLast && !pageHasMessage;
		_Finish.Enabled = !pageHasMessage && !laterPagesIncomplete;
	}
}
