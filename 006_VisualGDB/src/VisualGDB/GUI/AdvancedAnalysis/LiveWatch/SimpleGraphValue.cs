/*
 * Holds one graph sample: a millisecond time stamp and its raw bytes.
 */
using System.Linq;
using VisualGDBExtensibility.LiveWatch;
using Dravidor;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using System.Windows.Forms;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public struct SimpleGraphValue
	{
		public readonly int Msec;
		public readonly byte[] RawValue;

		public SimpleGraphValue(int msec, byte[] rawValue) { Msec = msec; RawValue = rawValue; }

		/// <summary>
		/// Shows the time in brackets, then each byte as two hex digits.
		/// </summary>
		public override string ToString()
		{
			return string.Format("[{0}] ", Msec) + string.Join(" ", RawValue.EnsureNotNull().ArraySelect(v => string.Format("{0:x2}", v)));
		}

		/// <summary>
		/// Uses ToNumber2 if the formatter supports ILiveWatchFormatter2, and falls back to
		/// ToNumber when it does not or when ToNumber2 returns null.
		/// </summary>
		public object ToNumber(IDeprecatedLiveWatchFormatter formatter)
		{
			var f1 = formatter as ILiveWatchFormatter2;
			object number = f1 != null ? f1.ToNumber2(RawValue) : null;
			if (number != null)
				return number;

			return formatter.ToNumber(RawValue);
		}
	}
}
