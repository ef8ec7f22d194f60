/// <summary>
/// A titled and described file source whose IsEnabled is a nullable bool, so it has three states.
/// </summary>
public interface IFileSource {
    string Title { get; }
    string Description { get; }
    bool? IsEnabled { get; }
}
