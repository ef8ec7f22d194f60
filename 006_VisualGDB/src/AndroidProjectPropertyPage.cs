/*
 * Lets the user choose where the Android project lives: either the Visual Studio project
 * directory, stored as the literal "$(ProjectDir)", or a custom path. ImportSettings sets the
 * radio buttons and path box from the settings object, and ExportSettings writes the choice back.
 * Radio button and path changes raise SettingsChanged through Notify. The nested provider builds a
 * new page on each call.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Project;

using VisualGDB.Backend;

internal partial class AndroidProjectPropertyPage : SettingsPage, IPropertyPage
{
    AutoSizeKind IPropertyPage.AutoSizeMode => AutoSizeKind.GrowOnly;

    private AndroidPlatformList platformList = new AndroidPlatformList();

    internal class AndroidPageProvider : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
    {
        public int SortOrder => 1048576;
        public Image Icon => VisualGDB.Properties.Resources.android32;

        public string Title => "Project settings";

        public IPropertyPage CreatePropertyPage(ProjectContext3 context, ComponentPair action)
        {
            return new AndroidProjectPropertyPage();
        }
    }
    public AndroidProjectPropertyPage()
    {
        InitializeComponent();
    }

    private void radioButton2_CheckedChanged(object sender, EventArgs e)
    {
        fdProjectPath.Enabled = radioButton2.Checked;
        Notify(null, null);
    }

    /// <summary>
    /// The path box's file filter picks AndroidManifest.xml, so the chosen file is cut down to its
    /// folder, e.g. C:\app\AndroidManifest.xml becomes C:\app.
    /// </summary>
    private void fdProjectPath_PathChosen(object sender, ref string red)
    {
        red = System.IO.Path.GetDirectoryName(red);
    }

    public Control Control => this;

    public void ImportSettings(object _settings, object context)
    {
        var settings = TypedCast.Cast<AndroidProjectSubsystemSettings>(_settings);
        // Only this exact string selects the first option; any other value, even an empty one,
        // selects "Other" and goes into the path box.
        if (settings.AndroidProjectPath == "$(ProjectDir)")
        {
            radioButton1.Checked = true;
            return;
        }
        
        radioButton2.Checked = true;
        fdProjectPath.Text = settings.AndroidProjectPath;        
    }

    public void ExportSettings(object _settings, IProjectServiceHost action)
    {
        var settings = TypedCast.Cast<AndroidProjectSubsystemSettings>(_settings);
        // Used when the first option is checked.
        string value = "$(ProjectDir)";
        if (radioButton2.Checked)
            value = fdProjectPath.Text;
        settings.AndroidProjectPath = value;
    }

    bool IPropertyPage.TryUpdateProjectContext(ProjectContext3 project, ComponentPair context) => true; 

    public event SettingsChangedHandler SettingsChanged;

    private void Notify(object sender, EventArgs e)
    {
        if (SettingsChanged != null)
            SettingsChanged(this, ProjectOptionFlags.None);
    }
}
