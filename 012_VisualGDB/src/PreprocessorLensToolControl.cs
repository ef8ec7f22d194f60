using System.Windows.Forms;

/// <summary>
/// Tool control whose content is an fg2 instance, created and docked by ControlHost.
/// </summary>
public class PreprocessorLensToolControl : ControlHost<fg2>
{
    public PreprocessorLensToolControl()
    {
    }
}
