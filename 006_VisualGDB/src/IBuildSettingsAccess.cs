/// <summary>
/// Key-value settings store combined with command execution and the GUI dispatch of IGuiDispatcher.
/// RunCommand returns an integer and CreateTask a CommandResult2; an omitted directory, switch or
/// factory defaults to null or false.
/// </summary>
internal interface IBuildSettingsAccess : IGuiDispatcher
{
    string ReadSetting(string key);

    void WriteSetting(string key, string value);

    int RunCommand(string command, string arguments, string directory = null);

    CommandResult2 CreateTask(string command, string arguments, string directory = null, bool firstOption = false, bool secondOption = false, IDescriptorFactory descriptorFactory = null);

    void Remove(string key);

    void SetEnabled(bool enabled);

    void Reset();

    ProgressOptions Configuration
    {
        get;
    }

    RemoteSession Logger
    {
        get;
    }
}
