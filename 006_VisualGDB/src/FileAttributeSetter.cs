using System;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// Puts the remote synchronization tool on a host: it copies the executable the host-wide
/// settings name for the host, or else builds the tool there from its C++ source. The path
/// mapper gives the configured executable and shows the progress while the work runs.
/// </summary>
public partial class FileAttributeSetter
{
	readonly string sourcePath;
	readonly IPathMapper mapper;

	public FileAttributeSetter(string sourcePath, IPathMapper mapper)
	{
		this.sourcePath = sourcePath;
		this.mapper = mapper;
	}

	/// <summary>
	/// Progress text of one installation. Subscribers get each line as it comes; Text holds all
	/// of it.
	/// </summary>
	class InstallationStatus : IStatusReporter
	{
		readonly StringBuilder text = new StringBuilder();
		event Action<string> lineAdded;

		public void Subscribe(Action<string> handler)
		{
			lock (text)
				lineAdded += handler;
		}

		public string Text
		{
			get
			{
				lock (text)
					return text.ToString();
			}
		}

		public void Report(string line)
		{
			Action<string> handlers;
			lock (text)
			{
				text.AppendLine(line);
				handlers = lineAdded;
			}
			handlers?.Invoke(line);
		}
	}

	/// <summary>
	/// Installs the tool at targetPath over the session and returns once it is there; every
	/// step also goes to log. The work runs on a thread of its own while the mapper shows its
	/// progress; a failure, or the user closing the progress, throws.
	/// </summary>
	public void Install(SshConnectionWorker session, string targetPath, Action<string> log)
	{
		var status = new InstallationStatus();
		if (log != null)
			status.Subscribe(log);
		Exception failure = null;
		var worker = new Thread(() =>
		{
			try
			{
				InstallOrThrow(session, targetPath, status);
			}
			catch (Exception ex)
			{
				failure = ex;
				status.Report("Failed: " + ex.Message);
			}
		}) { IsBackground = true };
		worker.Start();
		mapper.Initialize(status);
		worker.Join();
		if (failure != null)
			throw new Exception("Failed to install the synchronization tool at " + targetPath + ": " + failure.Message, failure);
	}

	static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";

	static void Run(SshConnectionWorker session, string command, InstallationStatus status)
	{
		status.Report("$ " + command);
		int exitCode = session.RunCommand(command, out string output, out string error);
		foreach (var line in (output + error).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
			status.Report(line.TrimEnd('\r'));
		if (exitCode != 0)
			throw new Exception(command + " exited with code " + exitCode);
	}

	void InstallOrThrow(SshConnectionWorker session, string targetPath, InstallationStatus status)
	{
		string configured = mapper.MapPath(session.RemoteInfo.HostName);
		if (!string.IsNullOrEmpty(configured))
		{
			status.Report("Copying " + configured + "...");
			Run(session, "cp " + Quote(configured) + " " + Quote(targetPath) + " && chmod +x " + Quote(targetPath), status);
			return;
		}

		if (!File.Exists(sourcePath))
			throw new FileNotFoundException(sourcePath + " not found", sourcePath);
		status.Report("Uploading " + Path.GetFileName(sourcePath) + "...");
		string remoteSource = targetPath + ".cpp";
		using (var channel = session.StartCommand("cat > " + Quote(remoteSource)))
		{
			using (var file = File.OpenRead(sourcePath))
				file.CopyTo(channel.InputStream);
			channel.CloseInput();
			channel.WaitForExit();
			if (channel.ExitCode != 0)
				throw new Exception("Cannot upload " + sourcePath + " to " + remoteSource);
		}

		status.Report("Building the synchronization tool...");
		try
		{
			Run(session, "g++ -O2 " + Quote(remoteSource) + " -o " + Quote(targetPath) + " -lpthread", status);
		}
		finally
		{
			session.RunCommand("rm -f " + Quote(remoteSource), out _, out _);
		}
		status.Report("Done.");
	}
}
