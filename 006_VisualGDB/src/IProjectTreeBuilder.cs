/// <summary>
/// The builder a project hands out as its tree source (ITreeSource.a): it keeps the project tree
/// of <typeparamref name="T"/> items in step with the project model.
/// </summary>
public interface IProjectTreeBuilder<T>
{
}
