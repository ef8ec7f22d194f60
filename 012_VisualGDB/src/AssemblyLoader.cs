using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

/// <summary>
/// Lets the runtime find the assemblies that ship beside the package's assemblies: a directory
/// given here is searched when an assembly cannot be resolved otherwise, and a named assembly
/// file beside the package is loaded at once.
/// </summary>
internal static class AssemblyLoader
{
	static readonly List<string> _Directories = new List<string>();
	static bool _Subscribed;

	/// <summary>Adds the directory of the assembly to the places dependent assemblies are looked for.</summary>
	public static void LoadAssemblyForDelayedEmbedding(Assembly assembly)
	{
		string dir = Path.GetDirectoryName(assembly?.Location ?? "");
		if (string.IsNullOrEmpty(dir))
			return;
		lock (_Directories)
		{
			if (!_Directories.Contains(dir, StringComparer.InvariantCultureIgnoreCase))
				_Directories.Add(dir);
			if (!_Subscribed)
			{
				AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
				_Subscribed = true;
			}
		}
	}

	/// <summary>Loads the assembly file of that name from the package's directory, when it is there.</summary>
	public static void LoadAssemblyForDelayedEmbedding(string fileName)
	{
		LoadAssemblyForDelayedEmbedding(typeof(AssemblyLoader).Assembly);
		string path = Path.Combine(Path.GetDirectoryName(typeof(AssemblyLoader).Assembly.Location) ?? "", fileName);
		if (File.Exists(path))
			Assembly.LoadFrom(path);
	}

	static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
	{
		string name = new AssemblyName(args.Name).Name + ".dll";
		string[] dirs;
		lock (_Directories)
			dirs = _Directories.ToArray();
		foreach (var dir in dirs)
		{
			string path = Path.Combine(dir, name);
			if (File.Exists(path))
				return Assembly.LoadFrom(path);
		}
		return null;
	}
}
