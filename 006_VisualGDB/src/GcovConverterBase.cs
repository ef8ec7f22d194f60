/*
 * Shared helpers for converting gcov coverage output. Compressed JSON reports are unpacked next to
 * the originals, and the resulting file list is written to a writer with marker prefixes. An
 * external converter is then run on the list. Every log line goes both to the logger and to
 * outputBuilder, which ClearOutput empties.
 */
using MeldeTia.Tools;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

internal class GcovConverterBase
{
	protected void LogLine(string Content)
	{
		Logger.Log2.Log(Content);
		outputBuilder.AppendLine(Content);
	}

	protected void ClearOutput()
	{
		outputBuilder.Length = 0;
	}

	/// <summary>
	/// A .gcov path passes through unchanged. A .json.gz file is unpacked to the same path minus
	/// ".gz", e.g. "a.gcov.json.gz" to "a.gcov.json", overwriting any existing file. Other
	/// extensions and failures give null.
	/// </summary>
	string DecompressGZ(string path, byte[] temp)
	{
		if (path.EndsWith(".gcov", StringComparison.InvariantCultureIgnoreCase))
			return path;

		if (path.EndsWith(".json.gz", StringComparison.InvariantCultureIgnoreCase))
		{
			try
			{
				var fn = path.Substring(0, path.Length - 3);
				using (var src = new GZipStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
				{
					using (var dst = new FileStream(fn, FileMode.Create))
					{
						while (true)
						{
							int read = src.Read(temp, 0, temp.Length);
							if (read == 0)
								break;
							dst.Write(temp, 0, read);
						}
					}
				}
				return fn;
			}
			catch (Exception ex)
			{
				LogLine("Failed to decompress " + path + ": " + ex.Message);
			}
		}
		return null;
	}



	/// <summary>
	/// One 128 KiB buffer is reused for every file. Output is an optional "&gt;"-prefixed header
	/// line, then one line per surviving file, with ".json" paths prefixed by "]".
	/// </summary>
	protected string[] WriteCoverageFiles(string[] files, StreamWriter writer, string currentLine)
	{
		byte[] temp = new byte[128 * 1024];
		var expanded = files.ArraySelect(f => DecompressGZ(f, temp)).WhereNotNullArray();
		if (currentLine != null)
			writer.WriteLine(">" + currentLine);
		foreach (var f in expanded.EnsureNotNull())
			if (f.EndsWith(".json", StringComparison.InvariantCultureIgnoreCase))
				writer.WriteLine("]" + f);
			else
				writer.WriteLine(f);
		return expanded;
	}

	protected void ConvertGcovFile(string gcovOutputPath, string converterOutputPath)
	{
		// The output folder is created first because the converter writes into it; the call blocks
		// until the converter exits.
		Directory.CreateDirectory(Path.GetDirectoryName(converterOutputPath));
		var process = new Process
		{
			StartInfo = new ProcessStartInfo
			{
				FileName = LinuxProfiler2.QuickSymbolsPath,
				Arguments = $"--gcov \"{gcovOutputPath}\" \"{converterOutputPath}\"",
				UseShellExecute = false,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				RedirectStandardError = true,
				RedirectStandardOutput = true
			}
		};

		LogLine("Starting coverage report converter: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
		process.Start();
		// Attaching the handlers before BeginErrorReadLine and BeginOutputReadLine is enough,
		// because asynchronous reading only starts with those calls.
		process.OutputDataReceived += LogLine;
		process.ErrorDataReceived += LogLine;
		process.BeginErrorReadLine();
		process.BeginOutputReadLine();
		process.WaitForExit();
	}

	private void LogLine(object sender, DataReceivedEventArgs e)
	{
		// A null Data marks the end of the stream and is not logged.
		if (e.Data != null)
			LogLine(e.Data);
	}

	protected readonly StringBuilder outputBuilder = new StringBuilder();
}
