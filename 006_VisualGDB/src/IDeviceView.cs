/// <summary>
/// A view contract with settable caption, subtitle and enabled state, a width setter, and styling
/// from a register map, plus Bind and Render, which both attach it to a window host.
/// </summary>
internal interface IDeviceView {
    string Caption
    {
        get;
        set;
    }
    string Subtitle
    {
        get;
        set;
    }
    bool IsEnabled
    {
        get;
        set;
    }
    void SetWidth(int width);
    void ApplyStyle(IRegisterMap registerMap);
    /// <summary>
    /// Read-only, unlike Caption, Subtitle and IsEnabled.
    /// </summary>
    bool Visible
    {
        get;
    }
    void Refresh();
    void Bind(IWindowHost host, bool enabled);
    void Render(IWindowHost host, bool enabled);
}
