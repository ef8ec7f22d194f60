/// <summary>
/// Tells whether the C++ language service takes the file at the path.
/// </summary>
public delegate bool CppFilePathFilter(string path);
