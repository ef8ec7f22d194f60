/// <summary>
/// Serializable value type wrapping one integer id, which defaults to zero.
/// </summary>
[System.Serializable]
public struct IdHolder {
    public int Id;
}
