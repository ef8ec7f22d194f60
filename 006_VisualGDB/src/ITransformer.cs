/// <summary>
/// Transformer that rewrites text in place while threading a transform state through calls.
/// </summary>
internal interface ITransformer
{
    int Count
    {
        get;
    }

    void Transform(ref string text, ref TransformState state);
}
