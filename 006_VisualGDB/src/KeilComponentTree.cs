using System;
using System.Collections.Generic;

/// <summary>
/// Holder of the types of the software component tree of a device pack.
/// </summary>
internal static class KeilComponentTree
{
  /// <summary>
  /// The device and toolchain that the conditions of pack components are evaluated for: the
  /// attribute values that a condition's require/accept/deny elements test ("Dvendor", "Dname",
  /// "Dcore", "Dfpu", "Tcompiler"...), compared without case.
  /// </summary>
  public class ComponentConfiguration
  {
    readonly Dictionary<string, string> _Attributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

    public ComponentConfiguration()
    {
    }

    public ComponentConfiguration(IDictionary<string, string> attributes)
    {
      if (attributes != null)
        foreach (var kv in attributes)
          _Attributes[kv.Key] = kv.Value;
    }

    /// <summary>The value of an attribute; null when the configuration does not set it.</summary>
    public string this[string attribute]
    {
      get
      {
        string value;
        return attribute != null && _Attributes.TryGetValue(attribute, out value) ? value : null;
      }
      set
      {
        if (value == null)
          _Attributes.Remove(attribute);
        else
          _Attributes[attribute] = value;
      }
    }

    public IEnumerable<KeyValuePair<string, string>> Attributes => _Attributes;

    public override string ToString() => string.Join(", ", _Attributes);
  }
}
