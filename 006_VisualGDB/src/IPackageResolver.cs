/// <summary>
/// Resolves a package name to a NonEditableFlag value.
/// </summary>
public interface IPackageResolver {
    NonEditableFlag ResolvePackage(string name);
}
