/// <summary>
/// A control that shows a profiling report.
/// </summary>
public interface IReportViewer
{
}
