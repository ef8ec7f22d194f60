/*
 * Hooks the app domain's assembly resolution while the object exists and removes the hook on
 * Dispose. Only names starting with VisualGDB are handled, and the file found is checked before it
 * is returned.
 */
using MeldeTia.Tools;
using System;
using System.Reflection;
using System.IO;

/// <summary>
/// Loads VisualGDB assemblies from the directory of the main executable
/// </summary>
public class VisualGDBAssemblyResolver : IDisposable
{
	public VisualGDBAssemblyResolver() { AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve; }

	private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
	{
		if (!args.Name.StartsWith("VisualGDB"))
			return null;
		// The simple name is the part before the first comma; a bare name with no version
		// information is not handled.
		int comma = args.Name.IndexOf(',');
		if (comma == -1)
			return null;
		string name = args.Name.Substring(0, comma);

		string module = Path.GetDirectoryName(HostHelpers.ExecutablePath);
		try
		{
			var candidatePath = Path.Combine(module, name + ".dll");
			if (File.Exists(candidatePath))
			{
				Assembly assembly = Assembly.LoadFile(candidatePath);
				comma = assembly.FullName.IndexOf(',');
				// The loaded file is returned only if its own simple name equals the requested
				// one; a missing file or any load error yields null, leaving resolution to other
				// handlers.
				if (comma != -1 && assembly.FullName.Substring(0, comma) == name)
					return assembly;
			}
		}
		catch { }
		return null;
	}

	public void Dispose() { AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve; }
}
