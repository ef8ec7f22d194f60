using System;
using System.Windows.Forms;

namespace SmarTTY.GUI
{
	/// <summary>
	/// The terminal program's message boxes: errors, notes and questions, shown over the active
	/// window.
	/// </summary>
	public static class MessageBoxes
	{
		const string Caption = "Terminal";

		static IWin32Window Owner
		{
			get
			{
				var app = System.Windows.Application.Current;
				// Only the UI thread may look at the windows; from other threads the box has no owner.
				if (app == null || !app.Dispatcher.CheckAccess())
					return null;
				var window = app.Windows;
				if (window != null)
					foreach (System.Windows.Window w in window)
						if (w.IsActive)
							return new NativeWindowWrapper(new System.Windows.Interop.WindowInteropHelper(w).Handle);
				return null;
			}
		}

		class NativeWindowWrapper : IWin32Window
		{
			public NativeWindowWrapper(IntPtr handle)
			{
				Handle = handle;
			}

			public IntPtr Handle { get; }
		}

		static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			var owner = Owner;
			return owner != null ? MessageBox.Show(owner, text, Caption, buttons, icon) : MessageBox.Show(text, Caption, buttons, icon);
		}

		/// <summary>Shows the error of the exception (with the errors inside it).</summary>
		public static void Exception(Exception ex)
		{
			if (ex == null)
				return;
			string text = ex.Message;
			for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
				if (!text.Contains(inner.Message))
					text += "\n" + inner.Message;
			Show(text, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public static void Error(string text) => Show(text, MessageBoxButtons.OK, MessageBoxIcon.Error);

		public static void Info(string text) => Show(text, MessageBoxButtons.OK, MessageBoxIcon.Information);

		/// <summary>Asks a yes/no question; true for yes.</summary>
		public static bool Ask(string question) => Show(question, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

		/// <summary>Asks a yes/no question about something that cannot be undone; true for yes.</summary>
		public static bool AskWarn(string question) => Show(question, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

		public static DialogResult YesNoCancel(string question) => Show(question, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
	}
}
