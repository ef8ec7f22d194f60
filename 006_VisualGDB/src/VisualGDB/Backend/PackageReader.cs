using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace VisualGDB.Backend
{
	/// <summary>
	/// Reads a user project template package: a ZIP archive holding the template description
	/// (UserProjectTemplate.IndexEntryName) and the files and folders copied into a new project.
	/// </summary>
	public class PackageReader
	{
		/// <summary>
		/// One entry of the package: its path inside the package ('/'-separated, as stored) and
		/// whether it is a folder. A default entry has a null Name.
		/// </summary>
		public struct Entry
		{
			public string Name;
			public bool IsDirectory;
			public long Size;

			public override string ToString()
			{
				return Name;
			}
		}

		readonly ZipArchive _Archive;

		public PackageReader(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			_Archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
		}

		/// <summary>
		/// The entries of the package in the order they are stored.
		/// </summary>
		public IEnumerable<Entry> Files
		{
			get
			{
				foreach (var e in _Archive.Entries)
				{
					string name = e.FullName;
					bool isDir = name.EndsWith("/") || name.EndsWith("\\");
					if (isDir)
						name = name.TrimEnd('/', '\\');
					yield return new Entry { Name = name, IsDirectory = isDir, Size = e.Length };
				}
			}
		}

		/// <summary>
		/// Copies the contents of a file entry into the output stream.
		/// </summary>
		public void ExtractFile(Entry entry, Stream output)
		{
			if (entry.Name == null || entry.IsDirectory)
				throw new ArgumentException("Not a file entry of the package");
			var zipEntry = _Archive.GetEntry(entry.Name) ?? _Archive.GetEntry(entry.Name.Replace('\\', '/'));
			if (zipEntry == null)
				throw new FileNotFoundException("The package has no entry " + entry.Name);
			using (var input = zipEntry.Open())
				input.CopyTo(output);
		}
	}
}
