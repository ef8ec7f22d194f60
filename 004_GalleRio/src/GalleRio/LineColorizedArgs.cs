/*
 * Carries a line number, a start-and-length span and a list of MEFClassInfo entries.
 */
using System.Collections.Generic;
using System.Windows;

namespace GalleRio
{
	public class LineColorizedArgs
	{
		public int LineNumber;
		public int Start;
		public int Length;
		public List<MEFClassInfo> Infos;
	}
}
