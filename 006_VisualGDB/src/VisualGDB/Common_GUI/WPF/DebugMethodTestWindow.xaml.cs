/*
 * Runs a connection test against a started gdb stub on a background thread, while the window shows
 * progress and the stub's console output. The thread waits for the stub to start and connects to
 * the endpoint the stub reports, which is a TCP port on the remote host or localhost, or a
 * ready-made Stream. It sends one register-read packet and judges the reply by how many register
 * digits are neither 0 nor f. Results and errors are posted back to the UI dispatcher. Closing the
 * window terminates the stub, sets the cancel event and closes the active stream, to release a
 * test thread that is waiting or reading.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class DebugMethodTestWindow : Window, IConsoleListener
	{
		IGDBStubInstance _Stub;
		Thread _TestThread;
		ManualResetEvent _CancelEvent;
		string _RemoteHostName;
		ICustomDebugMethodConfigurator _Configurator;
		bool _ResumeAfterTest;

		/// <summary>
		/// The test thread is started last, after every field is set and the window has subscribed
		/// to console updates; the terminate button is hidden when the stub has no Tool.
		/// </summary>
		public DebugMethodTestWindow(IGDBStubInstance stub, ICustomDebugMethodConfigurator configurator, bool resumeAfterTest, string remoteHostName)
		{
			InitializeComponent();
			_Stub = stub;
			_Configurator = configurator;
			_ResumeAfterTest = resumeAfterTest;
			_CancelEvent = new ManualResetEvent(false);
			_RemoteHostName = remoteHostName;
			txtLog.Text = stub.Tool?.AllText ?? "";
			(stub.Tool as ITerminalSession)?.AddListener(this);
			AdvancedMessageBox.FixWindowParent(this);
			if (stub.Tool == null)
				btnTerminate.Visibility = Visibility.Collapsed;

			_TestThread = new Thread(TestThreadBody);
			_TestThread.Start();
		}

		void BeginInvoke(Action a) => Dispatcher.BeginInvoke(a);

		void UpdateProgressText(string text)
		{
			BeginInvoke(() => txtProgress.Text = text);
		}

		/// <summary>
		/// The progress line is always set to a fixed success text; the text argument appears only
		/// in the info dialog.
		/// </summary>
		void ReportCompletion(string text)
		{
			BeginInvoke(() =>
			{
				txtProgress.Text = "Settings tested successfully.";
				MessageDialogs.ShowInfo(text);
			});
		}

		/// <summary>
		/// If the configurator reports that it fixed the settings, the test ends as a cancellation,
		/// which closes the window without a second error; otherwise the stub's own error text, or
		/// a fixed fallback, becomes the failure message.
		/// </summary>
		void ThrowTestFailedException()
		{
			//Configurator may already have shown an error message
			if (HostHelpers.InvokeWithResult(() => _Configurator.TryFixSettingsFromStubError(_Stub)))
				throw new OperationCanceledException();

			throw new Exception(_Stub.TryGetMeaningfulErrorMessageFromStubOutput() ?? "Stub exited before a gdb connection could be made");
		}

		void TestThreadBody()
		{
			try
			{
				UpdateProgressText("Waiting for the stub to initialize...");
				_Stub.WaitForToolToStart(_CancelEvent);

				// A null endpoint gives nothing to connect to, so a successful stub start is the
				// whole result.
				object endPoint = _Stub.LocalGDBEndpoint;
				bool convertCRToCRLF = false;
				if (endPoint == null)
					ReportCompletion("Your settings appear to be valid, however this debug method does not support in-depth connection testing.");
				else
				{
					UpdateProgressText("Connecting to stub...");
					Stream stream;
					// An int endpoint is a TCP port; the connect runs asynchronously so it can
					// race against cancellation and stub exit.
					if (endPoint is int)
					{
						var tc = new TcpClient();
						var ar = tc.BeginConnect(_RemoteHostName ?? "localhost", (int)endPoint, null, null);

						// A stub that has already exited fails at once, instead of waiting on a
						// connection that can't succeed.
						if (_Stub?.Tool?.IsRunning == false)
							ThrowTestFailedException();

						// Nulls are filtered out, but index 0 (connect done) and index 1 (cancel)
						// never move, so case 2 can only be the stub-exit handle; index 0 falls
						// through to EndConnect, which throws if the connect failed.
						switch (WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, _CancelEvent, (_Stub.Tool as ProcessExitTracker)?.ProgramTerminated }.Where(x => x != null).ToArray()))
						{
							case 1:
								throw new OperationCanceledException();
							case 2:
								ThrowTestFailedException();
								break;
						}
						tc.EndConnect(ar);
						stream = tc.GetStream();
					}
					else if (endPoint is Stream)
					{
						stream = (Stream)endPoint;
						// With a Stream endpoint, each received reply byte is also appended to the
						// log.
						convertCRToCRLF = true;
					}
					else
						throw new Exception("Unknown GDB endpoint reported by the stub");
					// Published so OnClosed can close the stream from the UI thread while this
					// thread may be blocked reading it.
					_ActiveGDBStream = stream;

					try
					{
						// Sends the gdb remote protocol 'g' packet, which reads all general
						// registers; 67 is its checksum, the hex value of the single payload byte
						// 'g'.
						byte[] bytes = Encoding.ASCII.GetBytes("$g#67");
						stream.Write(bytes, 0, bytes.Length);

						bool hasData = false;
						var response = new List<byte>();
						// Bytes before the first '$', such as '+' acknowledgements, are skipped,
						// and i only counts down until '#' arrives; '#' sets i to 2, which becomes
						// 1 after the decrement, so exactly two more bytes are read (the checksum
						// digits) before i reaches 0.
						for (int i = -1; i != 0; i--)
						{
							// ReadByte returns -1 at end of stream, so a stream that ends before
							// the full reply has arrived stops the test with an error.
							int readResult = stream.ReadByte();
							if (readResult == -1)
								throw new Exception("The gdb stub closed the connection before sending a complete reply");
							byte b = (byte)readResult;
							if (!hasData)
							{
								if (b != '$')
									continue;
								else
									hasData = true;
							}

							if (b == '#')
								i = 2;
							response.Add(b);
							if (convertCRToCRLF)
								Dispatcher.BeginInvoke(new Action(() => txtLog.Text += Encoding.ASCII.GetString(new byte[] { b })));
						}

						// E.g. "$0000abcd#5a" becomes "0000abcd#5a", and the text before '#' is
						// the register dump.
						string resp = Encoding.ASCII.GetString(response.ToArray()).TrimStart('+', '$');
						int index = resp.IndexOf('#');
						if (index == -1)
							throw new Exception("Unexpected reply from gdb stub: " + resp);

						string regs = resp.Substring(0, index);
						if (regs.EndsWith("OK"))
							regs = regs.Substring(0, regs.Length - 2);

						// Counts hex digits that are neither '0' nor 'f', so all-zero and all-ones
						// registers both count as empty, while each character is checked to be a
						// hex digit.
						int nNonZeroRegs = 0;
						foreach (char c in regs.ToLower())
						{
							switch (c)
							{
								case '0':
								case 'f':
									break;
								default:
									nNonZeroRegs++;
									break;
							}
							if (c >= '0' && c <= '9')
								continue;
							if (c >= 'a' && c <= 'f')
								continue;
							if (c == 0)
								continue;
							throw new Exception("Invalid non-hex characters in gdb register dump: " + regs);
						}

						// Passing needs more such digits than one in thirty of the dump, so a
						// 320-digit dump needs at least 11.
						if (nNonZeroRegs > 0 && nNonZeroRegs > regs.Length / 30)
							ReportCompletion("Connection test succeeded. If you encounter problems while debugging, please double-check the gdb stub output for warnings and hints.");
						else
						{
							if (regs.Length == 0)
								throw new Exception("VisualKernel could not read the device registers. Please check your settings.");
							// The first digit picks the wording: a dump that starts with '0' is
							// reported as zeros, anything else as -1 (all ones).
							string beginning = regs[0] == '0' ? "0" : "-1";
							string all = nNonZeroRegs == 0 ? "All" : "Almost all";
							throw new Exception(all + " reported device registers have a value of " + beginning + ". This typically indicates JTAG/SWD wiring problems. Please double-check your board layout and debug connection.");
						}
					}
					finally
					{
						// Cleanup runs whether the reply passed or failed. The stream is closed,
						// the target is resumed if requested (any failure there is ignored), and
						// the stub is terminated.
						_ActiveGDBStream = null;
						stream.Close();
						try
						{
							if (_ResumeAfterTest)
								(_Stub as IGDBStubInstance2)?.ResumeTarget();
						}
						catch
						{
						}
						_Stub?.Tool?.TerminateProgram();
					}
				}
			}
			catch (Exception ex)
			{
				BeginInvoke(() =>
				{
					// The window may already be closed, for example after OnClosed closed the
					// stream under a pending read; no UI is touched then.
					if (_Closed)
						return;
					txtProgress.Text = "Connection test failed";

					// A cancellation, whether from the cancel event or from a settings fix, just
					// closes the window.
					if (ex is OperationCanceledException)
						Close();
					else
						MessageDialogs.HandleException(ex);
				});
			}
		}

		/// <summary>
		/// Terminating the stub and setting the cancel event before the window closes lets a test
		/// thread that waits on the stub or on the connect finish.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			_Stub.Tool?.TerminateProgram();
			_CancelEvent.Set();
			base.OnClosing(e);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Terminate_Click(object sender, RoutedEventArgs e)
		{
			_Stub.Tool?.TerminateProgram();
		}

		public void ConsoleTextUpdated(object console, string newText)
		{
			BeginInvoke(() =>
			{
				// Reloads the tool's whole text rather than appending newText, so the log always
				// mirrors the tool's buffer.
				txtLog.Text = _Stub.Tool?.AllText ?? "";
				txtLog.ScrollToEnd();
			});
		}

		Stream _ActiveGDBStream;
		bool _Closed;
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			try
			{
				_Closed = true;
				_ActiveGDBStream?.Close();
			}
			catch
			{
			}
		}

		public void ConsoleProgramExited(object console, int? exitCode)
		{
			// Once the stub has exited there is nothing left to terminate, so the button is
			// disabled.
			BeginInvoke(() => btnTerminate.IsEnabled = false);
		}
	}

}
