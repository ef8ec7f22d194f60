/*
 * Holds an ordered list of environment variable assignments (Records) and an optional list of
 * environment setup files, and converts them to and from a "|"-separated string, string arrays,
 * dictionaries and key/value lists. Merge combines two sets so that the second's assignments
 * override the first's in the first's order. A second value may also refer to the first's value
 * through %NAME% or ${NAME}.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MeldeTia.Tools;

namespace ZalmeZa.Commands
{
	public class ModifiedEnvirionment
	{
		public List<string> EnvironmentSetupFiles;
		/// <summary>
		/// Each read builds a new instance holding only LANG=en_US.UTF-8, so callers may change it
		/// without affecting others.
		/// </summary>
		public static ModifiedEnvirionment ForceEnglishLanguage
		{
			get
			{ return FromSingleString("LANG=en_US.UTF-8"); }
		}

		/// <summary>
		/// Copies every Record and the setup file list, so later changes to the copy leave this
		/// instance unchanged.
		/// </summary>
		public ModifiedEnvirionment Clone()
		{
			List<Record> a = new List<Record>();
			foreach (Record rec in Records)
			{
				a.Add(new Record(rec));
			}
			return new ModifiedEnvirionment()
			{
				Records = a,
				EnvironmentSetupFiles = EnvironmentSetupFiles == null ? null : new List<string>(EnvironmentSetupFiles),
			};
		}

		public List<Record> Records = new List<Record>();

		public ModifiedEnvirionment()
		{
		}

		/// <summary>
		/// Takes alternating names and values: ("A","1","B","2") gives A=1 and B=2; with an odd
		/// count the last name is dropped.
		/// </summary>
		public ModifiedEnvirionment(params string[] data)
		{
			for (int i = 0; i < data.Length - 1; i += 2)
			{
				Records.Add(new Record() { Value = data[i + 1], VariableName = data[i] });
			}
		}

		/// <summary>
		/// Writes the form TestConversionFromSingleString reads: records as NAME=VALUE, then setup
		/// files prefixed with "&lt;", e.g. "A=1|&lt;env.sh".
		/// </summary>
		public override string ToString()
		{
			List<string> ret = new List<string>();
			foreach (Record rec in Records)
			{
				ret.Add(rec.ToString());
			}
			if (EnvironmentSetupFiles != null)
				foreach (string str in EnvironmentSetupFiles)
				{
					ret.Add("<" + str);
				}
			return string.Join("|", ret.ToArray());
		}

		/// <summary>
		/// Whether parsing succeeded is ignored; the parsed part is returned either way.
		/// </summary>
		public static ModifiedEnvirionment FromSingleString(string str)
		{
			ModifiedEnvirionment ret;
			TestConversionFromSingleString(str, out ret);
			return ret;
		}

		/// <summary>
		/// Null or empty input gives an empty set and true. A chunk without '=' that starts with
		/// '&lt;' names a setup file. Any other chunk without '=' is skipped and makes the result
		/// false, while later chunks are still read. The value is everything after the first '=',
		/// so "A=b=c" gives A with value "b=c".
		/// </summary>
		public static bool TestConversionFromSingleString(string str, out ModifiedEnvirionment env)
		{
			env = new ModifiedEnvirionment();
			if (string.IsNullOrEmpty(str))
				return true;
			bool res = true;
			foreach (string chunk in str.Split('|'))
			{
				int index = chunk.IndexOf('=');
				if (index == -1 && chunk.StartsWith("<"))
				{
					if (env.EnvironmentSetupFiles == null)
						env.EnvironmentSetupFiles = new List<string>();
					env.EnvironmentSetupFiles.Add(chunk.Substring(1));
				}
				else if (index == -1)
					res = false;
				else
					env.Records.Add(new Record(chunk.Substring(0, index), chunk.Substring(index + 1)));
			}
			return res;
		}

		public static ModifiedEnvirionment FromDictionary(Dictionary<string, string> dictionary)
		{
			ModifiedEnvirionment ret = new ModifiedEnvirionment();
			if (dictionary == null)
				return ret;
			foreach (KeyValuePair<string, string> kv in dictionary)
			{
				ret.Records.Add(new Record(kv.Key, kv.Value));
			}
			return ret;
		}

		public List<KeyValuePair<string, string>> ToKeyValueList()
		{
			List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
			foreach (Record r in Records)
			{
				ret.Add(new KeyValuePair<string, string>(r.VariableName, r.Value));
			}
			return ret;
		}

		public string[] ToStringArray()
		{
			return Records.Select(r => r.ToString()).ToArray();
		}

		/// <summary>
		/// Null input gives null rather than an empty set.
		/// </summary>
		public static ModifiedEnvirionment FromStringArray(string[] array)
		{
			if (array == null)
				return null;
			return new ModifiedEnvirionment() { Records = array.Select(r => Record.FromString(r)).ToList() };
		}

		/// <summary>
		/// This procedure updates the existing record of an equivalent key if it exists, otherwise adds a new record
		/// </summary>
		public void Set(string key, string value)
		{
			foreach (Record r in Records)
			{
				if (r.VariableName == key)
				{
					r.Value = value;
					return;
				}
			}
			Records.Add(new Record(key, value));
		}

		/// <summary>
		/// If either argument is null, the other one is returned as is, not copied. Example: first
		/// PATH=/a and second PATH=/b:%PATH% give PATH=/b:/a at PATH's original position, while
		/// names new to the second are appended.
		/// </summary>
		public static ModifiedEnvirionment Merge(ModifiedEnvirionment first, ModifiedEnvirionment second, bool mergeRecordsUsingPercentSyntax = true)
		{
			if(first == null)
				return second;
			if(second == null)
				return first;
			Dictionary<string, int> positions = new Dictionary<string, int>();
			ModifiedEnvirionment ret = new ModifiedEnvirionment();
			foreach(Record r in first.Records)
			{
				// If the first set repeats a name, the last occurrence is the one the second set
				// replaces.
				positions[r.VariableName] = ret.Records.Count;
				ret.Records.Add(new Record(r));
			}
			foreach (Record r in second.Records)
			{
				int index;
				if (positions.TryGetValue(r.VariableName, out index))
				{
					// This may already be a value from the second set if the second repeats the
					// name, so chained references resolve in order.
					string orig = ret.Records[index].Value;
					Record r2 = new Record(r);
					if (mergeRecordsUsingPercentSyntax)
					{
						//This syntax is supported in Windows CMD.
						r2.Value = r2.Value.Replace("%" + r.VariableName + "%", orig);
						//This syntax is supported in shells like bash.
						r2.Value = r2.Value.Replace("${" + r.VariableName + "}", orig);
					}
					ret.Records[index] = r2;
				}
				else
					ret.Records.Add(new Record(r));
			}
			// When only one side has setup files, the result shares that list object with the
			// input.
			if(first.EnvironmentSetupFiles == null)
				ret.EnvironmentSetupFiles = second.EnvironmentSetupFiles;
			else if(second.EnvironmentSetupFiles == null)
				ret.EnvironmentSetupFiles = first.EnvironmentSetupFiles;
			else
			{
				// The first's files come before the second's, and duplicates are kept.
				ret.EnvironmentSetupFiles = new List<string>();
				ret.EnvironmentSetupFiles.AddRange(first.EnvironmentSetupFiles);
				ret.EnvironmentSetupFiles.AddRange(second.EnvironmentSetupFiles);
			}
			return ret;
		}


		public class Record
		{
			public string VariableName;
			public string Value;

			public Record()
			{
			}

			public Record(string key, string val)
			{
				VariableName = key;
				Value = val;
			}

			public Record(Record rec)
				: this(rec.VariableName, rec.Value)
			{
			}

			public override string ToString()
			{
				return string.Format("{0}={1}", VariableName, Value);
			}

			/// <summary>
			/// The string is split at the first '='; without one, the whole string becomes the name
			/// and the value is empty.
			/// </summary>
			public static ModifiedEnvirionment.Record FromString(string str)
			{
				int index = str.IndexOf('=');
				if (index == -1)
				{
					return new Record()
					{
						VariableName = str,
						Value = "",
					};
				}
				return new Record()
				{
					VariableName = str.Substring(0, index),
					Value = str.Substring(index + 1),
				};
			}
		}
	}


	public class ExpandedEnvironment : ModifiedEnvirionment
	{
	}
}
