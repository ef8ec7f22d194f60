/// <summary>
/// Provides a group by calling the supplied creator
/// </summary>
internal class ConnectionFactory2 : IGroupProvider {
    private readonly ConnectionCreator creator;

    public ConnectionFactory2(ConnectionCreator creator) {
        this.creator = creator;
    }

    /// <summary>
    /// Each call runs the creator again; nothing is cached here.
    /// </summary>
    public IContentSource GetGroup() { return creator(); }

    public delegate IContentSource ConnectionCreator();
}
