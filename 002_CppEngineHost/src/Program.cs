/*
 * Loads a core assembly next to the executable and calls its public static Run with the
 * command-line arguments through reflection. Beforehand, it registers a handler that writes the
 * exception chain to a per-process temp file and offers to open it.
 */
using System;
using System.IO;

namespace CppEngineHost
{
	class Program
	{
		static void Main(string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			// VisualKernelCore.dll is used only when VisualGDBCore.dll is absent.
			string AsmPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "VisualGDBCore.dll");
			if (!File.Exists(AsmPath))
				AsmPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "VisualKernelCore.dll");

			var Asm = System.Reflection.Assembly.LoadFile(AsmPath);
			var MainType = Asm.GetType("CppEngineHost.CppEngineHost");
			var MainMethod = MainType.GetMethod("Run", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
			// The target is null because Run is static, and args is wrapped so the string array
			// arrives as one parameter.
			MainMethod.Invoke(null, new object[] { args });
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			System.Exception ex = e.ExceptionObject as System.Exception;
			// Non-Exception objects and access violations produce no file or message box.
			if (ex == null || ex is AccessViolationException)
				return;
			// For process 1234 this yields CppEngineHostException1234.txt in the temp folder.
			string Path = String.Format("{0}\\CppEngineHostException{1}.txt", System.IO.Path.GetTempPath(), System.Diagnostics.Process.GetCurrentProcess().Id);
			using (StreamWriter fs = File.CreateText(Path))
			{
				DumpExceptionRecursively(fs, ex);
			}

			if (System.Windows.Forms.MessageBox.Show(
				"Unhandled exception in CppEngineHost: " + ex.Message + "\r\nPlease check " + Path + " for details. Open it now?", 
				"CppEngineHost - unhandled exception", 
				System.Windows.Forms.MessageBoxButtons.YesNo, 
				System.Windows.Forms.MessageBoxIcon.Error ) == System.Windows.Forms.DialogResult.Yes)
			{
				System.Diagnostics.Process.Start(Path);
			}
		}

		private static void DumpExceptionRecursively(StreamWriter fs, System.Exception ex)
		{
			fs.WriteLine(ex.Message);
			fs.WriteLine("----------------------");
			fs.Write(ex.StackTrace);
			if (ex.InnerException != null)
			{
				fs.Write("\r\n------------------------------\r\nInner exception:\r\n");
				// Each level of the inner exception chain follows a divider.
				DumpExceptionRecursively(fs, ex.InnerException);
			}
		}
	}
}
