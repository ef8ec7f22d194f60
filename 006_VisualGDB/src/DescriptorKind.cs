/// <summary>
/// What a project descriptor (ProjectDescriptor2) describes. No file names a kind yet, so the
/// enum has only its default value.
/// </summary>
public enum DescriptorKind
{
}
