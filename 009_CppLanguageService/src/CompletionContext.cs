using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

namespace CppLanguageService
{
	/// <summary>
	/// A clang-format formatter with one style: it formats a part of a file's text and returns the
	/// replacements clang-format asks for. It runs the clang-format tool (found next to this assembly
	/// or on the PATH) and reads its XML replacement list.
	/// </summary>
	public class CompletionContext : MarshalByRefObject, IDisposable
	{
		/// <summary>
		/// One edit clang-format asks for: replace Length bytes at Offset (UTF-8 offsets in the
		/// formatted text) with Text.
		/// </summary>
		[Serializable]
		public struct Replacement
		{
			public int Offset;
			public int Length;
			public string Text;

			public int GetEnd()
			{
				return Offset + Length;
			}
		}

		string _Style;
		string _StyleDirectory;
		readonly string _ToolPath;

		public CompletionContext()
		{
			_ToolPath = LocateTool();
		}

		static string LocateTool()
		{
			string exe = Environment.OSVersion.Platform == PlatformID.Win32NT ? "clang-format.exe" : "clang-format";
			try
			{
				string local = Path.Combine(Path.GetDirectoryName(typeof(CompletionContext).Assembly.Location), exe);
				if (File.Exists(local))
					return local;
			}
			catch (Exception)
			{
			}
			foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
			{
				try
				{
					if (string.IsNullOrEmpty(dir))
						continue;
					string candidate = Path.Combine(dir.Trim('"'), exe);
					if (File.Exists(candidate))
						return candidate;
				}
				catch (ArgumentException)
				{
				}
			}
			return null;
		}

		/// <summary>
		/// True when the clang-format tool was found, so that formatting can work.
		/// </summary>
		public bool IsUsable()
		{
			return _ToolPath != null;
		}

		/// <summary>
		/// Sets the style, given as the contents of a .clang-format file; null or empty means the
		/// tool's default style.
		/// </summary>
		public void SetStyle(string clangFormatContents)
		{
			_Style = clangFormatContents;
			if (_StyleDirectory == null)
			{
				_StyleDirectory = Path.Combine(Path.GetTempPath(), "clang-format-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(_StyleDirectory);
			}
			File.WriteAllText(Path.Combine(_StyleDirectory, ".clang-format"), clangFormatContents ?? "", new UTF8Encoding(false));
		}

		/// <summary>
		/// Formats length bytes at start of the UTF-8 text data of the given file. Returns the XML
		/// replacement list clang-format produced (read it with ParseReplacements), or null when the
		/// tool failed; cursor is moved to where clang-format puts it. replacementData is not used by
		/// this formatter and is set to null. Flags bit 1 drops the edits that only add a missing ';';
		/// the other bits need no change of the tool's command line.
		/// </summary>
		public byte[] Format(string path, byte[] data, int start, int length, ref int cursor, out byte[] replacementData, int flags)
		{
			replacementData = null;
			if (_ToolPath == null || data == null)
				return null;
			string assumed = Path.GetFileName(path ?? "source.cpp");
			var args = new StringBuilder();
			if (_StyleDirectory != null)
			{
				args.Append("-style=file ");
				assumed = Path.Combine(_StyleDirectory, assumed);
			}
			args.AppendFormat("-offset={0} -length={1} -cursor={2} -output-replacements-xml \"-assume-filename={3}\"", Math.Max(0, start), Math.Max(0, length), Math.Max(0, cursor), assumed);

			var info = new ProcessStartInfo(_ToolPath, args.ToString())
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
			};
			using (var process = Process.Start(info))
			{
				var output = new MemoryStream();
				var reader = process.StandardOutput.BaseStream.CopyToAsync(output);
				process.StandardError.ReadToEndAsync();
				process.StandardInput.BaseStream.Write(data, 0, data.Length);
				process.StandardInput.Close();
				reader.Wait();
				process.WaitForExit();
				if (process.ExitCode != 0)
					return null;
				byte[] xml = output.ToArray();
				int newCursor = ReadCursor(xml);
				if (newCursor >= 0)
					cursor = newCursor;
				if ((flags & 2) != 0)
					xml = DropSemicolonInsertions(xml);
				return xml;
			}
		}

		static int ReadCursor(byte[] xml)
		{
			var doc = Load(xml);
			var node = doc?.SelectSingleNode("/replacements/cursor");
			return node != null && int.TryParse(node.InnerText, out int value) ? value : -1;
		}

		static XmlDocument Load(byte[] xml)
		{
			if (xml == null || xml.Length == 0)
				return null;
			var doc = new XmlDocument { PreserveWhitespace = true };
			using (var stream = new MemoryStream(xml))
				doc.Load(stream);
			return doc;
		}

		static byte[] DropSemicolonInsertions(byte[] xml)
		{
			var doc = Load(xml);
			if (doc == null)
				return xml;
			foreach (XmlNode node in doc.SelectNodes("/replacements/replacement"))
				if (node.Attributes?["length"]?.Value == "0" && node.InnerText == ";")
					node.ParentNode.RemoveChild(node);
			using (var stream = new MemoryStream())
			{
				doc.Save(stream);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// The settings of a style clang-format has built in, as clang-format prints them, or null
		/// when the tool cannot be run.
		/// </summary>
		public string DumpStyle(string styleName)
		{
			if (_ToolPath == null)
				return null;
			var info = new ProcessStartInfo(_ToolPath, "-style=" + styleName + " -dump-config")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
			};
			using (var process = Process.Start(info))
			{
				var errors = process.StandardError.ReadToEndAsync();
				string text = process.StandardOutput.ReadToEnd();
				errors.Wait();
				process.WaitForExit();
				return process.ExitCode == 0 ? text : null;
			}
		}

		/// <summary>
		/// Reads the replacements out of what Format returned, in the order clang-format gave them.
		/// </summary>
		public static IEnumerable<Replacement> ParseReplacements(byte[] result, byte[] replacementData)
		{
			var doc = Load(result);
			if (doc == null)
				yield break;
			foreach (XmlNode node in doc.SelectNodes("/replacements/replacement"))
			{
				int.TryParse(node.Attributes?["offset"]?.Value, out int offset);
				int.TryParse(node.Attributes?["length"]?.Value, out int length);
				yield return new Replacement { Offset = offset, Length = length, Text = node.InnerText };
			}
		}

		public void Dispose()
		{
			if (_StyleDirectory == null)
				return;
			try
			{
				Directory.Delete(_StyleDirectory, true);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			_StyleDirectory = null;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
