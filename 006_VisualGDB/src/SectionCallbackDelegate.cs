/// <summary>
/// Called for each section of a module as it is found; setting abort stops the search.
/// </summary>
public delegate void SectionCallbackDelegate(string name, int index, int count, ref bool abort);
