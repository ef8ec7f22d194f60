/// <summary>
/// The kinds of edges of the code graph that the code browser follows; the values are the raw
/// reference categories the code engine reports (0 for a plain reference).
/// </summary>
public enum EdgeType
{
	EdgeReference = 0,
	EdgeCalls,
	EdgeAccesses,
	EdgeTypes,
	EdgeLocalTypes,
	EdgeInstances,
	EdgeImpls,
	EdgeMemberOverrides,
	EdgeParentTypes,
}
