/*
 * Models a formatter configuration as a tree of keyed entries, where scalars hold values and
 * sections hold children, and lets one configuration be laid over another. CreateOverlay merges
 * this configuration's entries into the base's structure and links each scalar to its base
 * counterpart. The resulting ConfigOverlay's Resolve then keeps only the scalars whose value
 * differs from the base, plus the sections that contain them.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

class ClangFormatConfiguration
{
  public override string ToString()
  {
    return $"clang-format configuration with {this.Entries.Count} entries";
  }

  private void ReportInconsistency(string message)
  {
  }

  /// <summary>
  /// The result follows the keys and order of baseEntries: an entry present only in overrides is
  /// dropped, and a base entry with no override is cloned. Example: base IndentWidth=4 with
  /// override IndentWidth=2 yields the override scalar with Base set to the 4 entry, so
  /// IsOverridden is true.
  /// </summary>
  private List<ConfigEntry> MergeEntries(IEnumerable<ConfigEntry> overrides, IEnumerable<ConfigEntry> baseEntries)
  {
    List<ConfigEntry> entryList = new List<ConfigEntry>();

    var dictionary = overrides.ToOverridingDictionary(e => e.Key);
    foreach (ConfigEntry entryB in baseEntries)
    {
      ConfigEntry entryA = dictionary.GetOrDefault(entryB.Key) ?? entryB.Clone();

      if (entryB is ConfigEntry.SectionEntry ev)
      {
        if (entryA is ConfigEntry.SectionEntry eva)
          entryList.Add(new ConfigEntry.SectionEntry { Key = ev.Key, Children = this.MergeEntries(eva.Children, ev.Children).ToArray() });
        else
        {
          // When the two entries differ in kind, the override entry is kept unchanged and no Base
          // is assigned inside it.
          this.ReportInconsistency("Inconsistent entry type for " + entryB.Key);
          entryList.Add(entryA);
        }
      }
      else if (entryB is ConfigEntry.ScalarEntry ef)
      {
        if (entryA is ConfigEntry.ScalarEntry efa)
        {
          // This changes the scalar object taken from the override list, so CreateOverlay also
          // sets Base on this configuration's own entries.
          efa.Base = ef;
          entryList.Add(efa);
        }
        else
        {
          this.ReportInconsistency("Inconsistent entry type for " + entryB.Key);
          entryList.Add(entryA);
        }
      }
    }
    return entryList;
  }

  public ConfigOverlay CreateOverlay(ClangFormatConfiguration baseConfiguration)
  {
    if (baseConfiguration == null)
      throw new ArgumentNullException("baseConfiguration");
    return new ConfigOverlay(baseConfiguration)
    {
      Entries = this.MergeEntries(this.Entries, baseConfiguration.Entries)
    };
  }

  public List<ConfigEntry> Entries = new List<ConfigEntry>();

  public abstract class ConfigEntry
  {
    public string Key;

    public abstract ConfigEntry Clone();

    public class ScalarEntry : ConfigEntry
    {
      public string Value;
      public ScalarEntry Base;

      public override string ToString() => this.Key + " : " + this.Value;

      public override ConfigEntry Clone() => (ConfigEntry) this.MemberwiseClone();

      /// <summary>
      /// A scalar with no base never counts as overridden, and neither does one whose value is
      /// equal; the string comparison is ordinal.
      /// </summary>
      public bool IsOverridden => this.Base != null && this.Value != this.Base.Value;
    }

    public class SectionEntry : ConfigEntry
    {
      public override string ToString() => $"{this.Key} : {this.Children.Length} entries";

      public override ConfigEntry Clone() =>
        (ConfigEntry) new SectionEntry()
        {
          Key = this.Key,
          Children = ((IEnumerable<ConfigEntry>) this.Children).Select<ConfigEntry, ConfigEntry>((Func<ConfigEntry, ConfigEntry>)(e => e.Clone())).ToArray<ConfigEntry>()
        };

      public ConfigEntry[] Children = new ConfigEntry[0];
    }
  }
}

class ConfigOverlay : ClangFormatConfiguration
{
  private readonly ClangFormatConfiguration baseConfiguration;

  public ConfigOverlay(ClangFormatConfiguration baseConfiguration) => this.baseConfiguration = baseConfiguration;

  public ClangFormatConfiguration BaseConfiguration => this.baseConfiguration;

  /// <summary>
  /// A section is kept only if some scalar below it is overridden, and it is rebuilt with just
  /// those children.
  /// </summary>
  private List<ConfigEntry> CollectOverrides(IEnumerable<ConfigEntry> entries)
  {
    List<ConfigEntry> entryList = new List<ConfigEntry>();
    
    foreach (ConfigEntry entryA in entries)
    {
      if (entryA is ConfigEntry.ScalarEntry ef)
      {
        if (ef.IsOverridden)
          entryList.Add(ef);
      }
      else if (entryA is ConfigEntry.SectionEntry ev)
      {
        List<ConfigEntry> entryList1 = this.CollectOverrides(ev.Children);
        if (entryList1.Count > 0)
          entryList.Add(new ConfigEntry.SectionEntry()
          {
            Key = entryA.Key,
            Children = entryList1.ToArray()
          });
      }
    }
    return entryList;
  }

  /// <summary>
  /// Without a base, the overlay returns itself unchanged.
  /// </summary>
  public ClangFormatConfiguration Resolve() => this.BaseConfiguration == null ? (ClangFormatConfiguration) this : new ClangFormatConfiguration()
  {
    Entries = this.CollectOverrides(this.Entries)
  };
}
