/*
 * Holds string key/value pairs as an array of entries and converts them to and from
 * Dictionary<string, string>. MakePropertyDictionary fills the array from a dictionary.
 * ReadPropertyDictionary and the ToDictionary overloads go the other way, with a later entry for a
 * repeated key winning. Entries is a public field and may be replaced after construction.
 */
using System.Collections.Generic;

namespace VisualGDBProjectHelpers {
    public class PropertyDictionary {
        public class KeyValue
        {
            public string Key;

            public string Value;

            public static KeyValue FromString(string str)
            {
                if (str == null)
                    return null;
                // Splits at the first '=', so "a=b=c" gives Key "a" and Value "b=c"; text with no
                // '=' becomes a key with an empty value.
                int pos = str.IndexOf('=');
                if (pos == -1)
                    return new KeyValue() { Key = str, Value = "" };
                return new KeyValue() { Key = str.Substring(0, pos), Value = str.Substring(pos + 1) };
            }

            public KeyValue Trim() {
                // Returns a new entry; a null part stays null.
                return new KeyValue() { Key = Key?.Trim(), Value = Value?.Trim() };
            }

            public override string ToString()
            {
                return Key + "=" + Value;
            }

            public override bool Equals(object obj)
            {
                KeyValue other = obj as KeyValue;
                return other != null && this.Key == other.Key && this.Value == other.Value;
            }

            public override int GetHashCode()
            {
                // Combines the hashes of both strings so that entries equal under Equals hash
                // alike; a null part hashes without throwing.
                var hashCode = 206514262;
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Key);
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Value);
                return hashCode;
            }
        }

        public PropertyDictionary()
        {
            Entries = new KeyValue[0];
        }

        public static PropertyDictionary MakePropertyDictionary(Dictionary<string, string> dict) {
            if (dict == null)
                return new PropertyDictionary();

            // The array is sized from Count, and entries follow the dictionary's enumeration
            // order.
            var entries = new KeyValue[dict.Count];
            int i = 0;
            foreach (var kv in dict)
                entries[i++] = new KeyValue() { Key = kv.Key, Value = kv.Value };

            return new PropertyDictionary() { Entries = entries };
        }

        public static Dictionary<string, string> ReadPropertyDictionary(PropertyDictionary dictionary) {
            var result = new Dictionary<string, string>();
            if (dictionary != null && dictionary.Entries != null) {
                // Entries must be non-null and have non-null keys. A repeated key keeps its last
                // value, so [a=1, a=2] gives a=2.
                foreach (var e in dictionary.Entries)
                    result[e.Key] = e.Value;
            }
            return result;
        }

        public Dictionary<string, string> ToDictionary()  {
            return ReadPropertyDictionary(this);
        }

        /// <summary>
        /// The entries as a dictionary whose keys compare with the given comparer (the default one
        /// when null); later duplicates of a key overwrite earlier ones.
        /// </summary>
        public Dictionary<string, string> ToDictionary(IEqualityComparer<string> comparer) {
            return new Dictionary<string, string>(ReadPropertyDictionary(this), comparer);
        }

        public KeyValue[] Entries;

        public PropertyDictionary Clone()
        {
            // Copies the array but shares its KeyValue objects; a null Entries throws here.
            return new PropertyDictionary() { Entries = (KeyValue[])this.Entries.Clone() };
        }
    };
}
