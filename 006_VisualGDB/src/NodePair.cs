/// <summary>
/// Immutable pair of a parent value and a child value with value equality and a matching hash, so
/// pairs can act as dictionary or set keys.
/// </summary>
internal sealed class NodePair<T0, T1> {
    private readonly T0 parent;
    private readonly T1 child;
    public NodePair(T0 parent, T1 child) {
        this.parent = parent;
        this.child = child;
    }
    public T0 Parent {
        get {
            return parent;
        }
    }
    public T1 Child {
        get {
            return child;
        }
    }
    public override bool Equals(object obj) {
        NodePair<T0, T1> other = obj as NodePair<T0, T1>;
        // Checks for the same reference first; a null or differently typed obj then fails the
        // other != null test.
        if ((object)this == (object)other) {
            return true;
        }
        return other != null
            && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(parent, other.parent)
            && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(child, other.child);
    }
    /// <summary>
    /// Mixes both member hashes into a fixed seed with a fixed multiplier, letting overflow wrap.
    /// The default comparer gives 0 for a null member.
    /// </summary>
    public override int GetHashCode() {
        unchecked {
            int hash = 148204952 * -1521134295;
            hash = (hash + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(parent)) * -1521134295;
            return hash + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(child);
        }
    }
    public override string ToString() {
        string parentText = parent != null ? parent.ToString() : null;
        string childText = child != null ? child.ToString() : null;
        // string.Format writes null arguments as empty text, so a null member shows as nothing
        // after the equals sign.
        return string.Format(null, "{{ ParentNode = {0}, ChildNode = {1} }}", parentText, childText);
    }
}
