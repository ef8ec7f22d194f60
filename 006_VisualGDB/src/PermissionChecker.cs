using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Finds out why a directory on a Linux machine cannot be written (its owner and mode, and the
/// package that installed it) and hands it over to another user through sudo.
/// </summary>
public static class PermissionChecker
{
	/// <summary>What is known about a directory that is not writable.</summary>
	public struct PermissionInfo
	{
		/// <summary>Explanation shown to the user; empty when nothing could be found out.</summary>
		public string Text;
		/// <summary>Package that owns the directory; null when none does.</summary>
		public string Package;
		/// <summary>Owner, group and mode as stat reports them.</summary>
		public string Owner, Group, Mode;
		/// <summary>True when the directory does not exist, so ownership is no answer.</summary>
		public bool SkipReport;
	}

	static string Quote(string text) => "'" + (text ?? "").Replace("'", "'\\''") + "'";

	static List<string> Run(TargetController target, string shellCommand, out int exitCode)
	{
		return target.ExecuteCapture(out exitCode, "sh", "-c " + Quote(shellCommand), null, null, -1, true) ?? new List<string>();
	}

	/// <summary>True when the current user may create files in the directory.</summary>
	public static bool IsWritable(TargetController target, string directory)
	{
		Run(target, "test -w " + Quote(directory), out int exitCode);
		return exitCode == 0;
	}

	public static PermissionInfo GetPermissions(TargetController target, string directory)
	{
		PermissionInfo info = new PermissionInfo();
		List<string> stat = Run(target, "stat -c '%U %G %a' " + Quote(directory), out int exitCode);
		string[] fields = stat.FirstOrDefault()?.Split(' ');
		if (exitCode != 0 || fields == null || fields.Length < 3)
		{
			info.SkipReport = true;
			info.Text = "";
			return info;
		}

		info.Owner = fields[0];
		info.Group = fields[1];
		info.Mode = fields[2];

		// dpkg prints "package: path", rpm prints the package name; either may know nothing.
		string package = Run(target, "dpkg -S " + Quote(directory) + " 2>/dev/null || rpm -qf " + Quote(directory) + " 2>/dev/null", out exitCode).FirstOrDefault();
		if (exitCode == 0 && !string.IsNullOrWhiteSpace(package))
			info.Package = package.Split(':')[0].Trim();

		string user = Run(target, "id -un", out exitCode).FirstOrDefault();
		info.Text = string.Format("{0} belongs to {1}:{2} (mode {3}) and cannot be written by {4}.", directory, info.Owner, info.Group, info.Mode, user ?? "the current user");
		return info;
	}

	/// <summary>
	/// Makes newOwner (the current user when empty) the owner of the directory and everything in
	/// it. Runs sudo without asking for a password, so sudo must allow it. A directory that was
	/// not found (SkipReport) is left alone.
	/// </summary>
	public static void ApplyOwnership(TargetController target, string directory, PermissionInfo info, string newOwner)
	{
		if (info.SkipReport)
			return;
		string owner = string.IsNullOrWhiteSpace(newOwner) ? "$(id -un)" : Quote(newOwner.Trim());
		List<string> output = Run(target, "sudo -n chown -R " + owner + " " + Quote(directory), out int exitCode);
		if (exitCode != 0)
			throw new Exception("Failed to change the owner of " + directory + ": " + string.Join(Environment.NewLine, output));
	}
}
