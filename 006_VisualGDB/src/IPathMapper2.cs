/// <summary>
/// Gives the job state for a component host through MapPath.
/// </summary>
internal interface IPathMapper2
{
	JobState MapPath(IComponentHost host);
}
