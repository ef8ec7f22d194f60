/// <summary>
/// Called by the native debug engine bridge once it has registered an engine; the argument is
/// the HRESULT of the registration.
/// </summary>
internal delegate void RegistrationCallback(int result);
