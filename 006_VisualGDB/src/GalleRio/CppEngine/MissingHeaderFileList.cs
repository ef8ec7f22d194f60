using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// The missing headers shown by the header discovery bar.
	/// </summary>
	public class MissingHeaderFileList
	{
		public ObservableCollection<MissingHeaderFile> Files { get; } = new ObservableCollection<MissingHeaderFile>();

		/// <summary>
		/// Replaces the whole list; the collection object stays the same, so bound views follow.
		/// </summary>
		public void ApplyList(IEnumerable<MissingHeaderFile> files)
		{
			Files.Clear();
			foreach (var f in files)
				Files.Add(f);
		}
	}
}
