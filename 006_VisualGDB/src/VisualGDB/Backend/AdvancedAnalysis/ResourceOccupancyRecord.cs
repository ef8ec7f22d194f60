/*
 * Describes a tagged span with End computed as Start plus Length, so a Start of 100 and a Length
 * of 20 give 120.
 */
using System.Windows;

namespace VisualGDB.Backend.AdvancedAnalysis
{
	public struct ResourceOccupancyRecord
	{
		public ulong Start;
		public ulong Length;
		public string Tag;
		public ulong End => Start + Length;
	}
}
