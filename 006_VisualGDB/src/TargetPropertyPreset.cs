using System.Collections.Generic;

/// <summary>
/// Target properties that a linker settings preset sets by name (e.g. "ld.relocs" = true), with
/// whether they go to the owning BSP target instead of the target itself (ApplyToBspTarget).
/// </summary>
internal class TargetPropertyPreset
{
    public class Setting
    {
        public string Name;
        public object Value;
    }

    public readonly List<Setting> Items = new List<Setting>();
    public bool ApplyToBspTarget;

    public TargetPropertyPreset(string name, bool value)
    {
        Items.Add(new Setting { Name = name, Value = value });
    }
}
