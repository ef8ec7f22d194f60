/// <summary>
/// What the gcov detacher records for a section whose start-up entries all point at coverage
/// code: the section's name is the key of the record, and the detacher renames every section
/// recorded. No hash of the section's contents is taken yet, so the record holds nothing else.
/// </summary>
public struct GcovSectionHash
{
}
