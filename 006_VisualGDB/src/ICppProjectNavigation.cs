/// <summary>
/// A C/C++ project that the code browser can navigate (files, symbols).
/// </summary>
public interface ICppProjectNavigation
{
}
