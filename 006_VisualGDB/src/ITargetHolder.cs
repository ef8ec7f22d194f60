/// <summary>
/// Gives read-only access to one target of the type parameter.
/// </summary>
internal interface ITargetHolder<_TargetType>
{
    _TargetType Target
    {
        get;
    }
}
