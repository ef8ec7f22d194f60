using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace VelmeNex.WPF.SmartTextEditors
{
	public class TextChangeCollection
	{
		public readonly char SingleChar;
		private string _FinalText;

		System.Windows.Controls.TextChange[] _Changes;

		public TextChangeCollection(string finalText, ICollection<TextChange> changes)
		{
			var arrChanges = changes?.ToArray();
			// SingleChar is set only for exactly one change that adds one character inside the
			// text. For example, typing 'a' at offset 3 of "abcad" gives 'a'; a paste or deletion
			// leaves it '\0'.
			if (arrChanges != null && arrChanges.Length == 1 && finalText != null && arrChanges[0].AddedLength == 1 && arrChanges[0].Offset >= 0 && arrChanges[0].Offset < finalText.Length)
				SingleChar = finalText[arrChanges[0].Offset];

			_FinalText = finalText;
			_Changes = changes?.ToArray();
		}

		public override string ToString()
		{
			return $"{_FinalText} ({_Changes?.Length} changes)";
		}

		/// <summary>
		/// Transforms the last known index into one valid for the new text.
		/// </summary>
		/// <returns>True if the index is still valid or should be validated by a higher-level algorithm, false if the index is no longer valid.</returns>
		public bool UpdateIndex(ref int index, bool isEndOfRange)
		{
			if (_Changes == null)
				return true;

			foreach(var change in _Changes)
			{
				if(index >= change.Offset)
				{
					// An index sitting right at a pure insertion point stays put when it marks the
					// start of a range. For example, with a change at offset 2 that removes 1 and
					// adds 3, an end index of 5 becomes 7.
					if(index == change.Offset+change.RemovedLength && change.RemovedLength == 0 && !isEndOfRange)
					{
						//	We are inserting something before the current selection, so the selection remains valid
						continue;
					}

					// An index strictly inside the removed span has lost its place, so the caller
					// must drop it.
					if (index < change.Offset + change.RemovedLength)
						return false;
					else
						index += change.AddedLength - change.RemovedLength;
				}
			}

			return true;
		}
	}

	public class CompletionSelectionUpdatedEventArgs : EventArgs
	{
		public SuggestionFilteringResult Result;
	}
}
