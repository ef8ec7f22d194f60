/// <summary>
/// What a native translation unit (IDebugHost2) is attached to: a native object passed to the
/// engine by interface pointer. The add-in hands the engine no such object and calls nothing on
/// it, so no members are declared.
/// </summary>
public interface AttachTarget
{
}
