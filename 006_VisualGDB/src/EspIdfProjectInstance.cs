/*
 * Per-context project instance: when handed a ConfigValuesHolder it commits that holder's KConfig
 * values, and it ignores any other holder or null values.
 */
using BSPEngine;
using VisualGDB.Common_GUI.WPF;

internal class EspIdfProjectInstance : ProjectInstanceBase, ICommandHandler
{
    public EspIdfProjectInstance(EspIdfProjectSubsystem subsystem, LoadedBSP.ConfiguredMCU mcu, ProjectContext4 context) : base(subsystem, mcu, context)
    {
    }

    public void CommitConfig(KConfigWithValues obj)
    {
        obj?.CommitChanges();
    }

    public void Process(SettingsHolderBase obj)
    {
        CommitConfig((obj as ConfigValuesHolder)?.Values);
    }
}
