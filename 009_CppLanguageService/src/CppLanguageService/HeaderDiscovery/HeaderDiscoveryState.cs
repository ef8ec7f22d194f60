using System;

namespace CppLanguageService.HeaderDiscovery
{
	/// <summary>
	/// What the engine's header discovery knows about the source file it works on: the headers
	/// that file includes but the include paths do not resolve, the one being searched for now and
	/// the directories found so far that contain some of them.
	/// </summary>
	[Serializable]
	public class HeaderDiscoveryState
	{
		/// <summary>
		/// One header that an #include names and the project's include paths do not resolve.
		/// </summary>
		[Serializable]
		public class MissingFileRecord : IEquatable<MissingFileRecord>
		{
			/// <summary>The name as written in the #include line.</summary>
			public string HeaderFileName;
			/// <summary>Where discovery found the header, or null/empty while it is unresolved.</summary>
			public string PhysicalPath;
			/// <summary>The file that contains the #include line.</summary>
			public string ReferringFile;
			/// <summary>The offset of the #include line in ReferringFile.</summary>
			public int PosInReferringFile;

			public bool Equals(MissingFileRecord other)
			{
				if (other == null)
					return false;
				return HeaderFileName == other.HeaderFileName && PhysicalPath == other.PhysicalPath && ReferringFile == other.ReferringFile && PosInReferringFile == other.PosInReferringFile;
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as MissingFileRecord);
			}

			public override int GetHashCode()
			{
				return (HeaderFileName ?? "").GetHashCode() ^ (PhysicalPath ?? "").GetHashCode() ^ PosInReferringFile;
			}
		}

		/// <summary>The source file whose includes are being discovered.</summary>
		public string SourceFile;
		public MissingFileRecord[] KnownFiles;
		/// <summary>The index in KnownFiles of the header being searched for, or -1 when none is.</summary>
		public int ActiveFileIndex = -1;
		/// <summary>The directory being searched now.</summary>
		public string SearchedDirectory;
		/// <summary>Directories found to contain some of the missing headers.</summary>
		public string[] DiscoveredDirectories;

		// Short names under which some callers reach the members above.
		public string b { get { return SourceFile; } }
		public MissingFileRecord[] f { get { return KnownFiles; } }
	}
}
