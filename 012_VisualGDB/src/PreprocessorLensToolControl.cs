using System.Windows.Forms;

/// <summary>
/// Tool control whose content is a PreprocessorLensView instance, created and docked by ControlHost.
/// </summary>
public class PreprocessorLensToolControl : ControlHost<PreprocessorLensView>
{
    public PreprocessorLensToolControl()
    {
    }
}
