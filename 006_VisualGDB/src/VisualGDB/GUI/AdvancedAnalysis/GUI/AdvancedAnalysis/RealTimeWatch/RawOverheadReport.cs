/*
 * Plain data holder for two optional overhead counts, two long totals and a text field, with no
 * behavior of its own.
 */
using System.Web;
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    public class RawOverheadReport
    {
        public int? CheckOverhead;

        public int? ReportingOverhead;

        public long TotalOverhead;

        public long TotalAppTime;

        public string TotalOverheadTime;

    }
}
