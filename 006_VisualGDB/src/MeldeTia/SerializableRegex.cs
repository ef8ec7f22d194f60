/*
 * Wraps a regular expression that is read from XML and matched either by an optional native engine
 * or by a managed Regex. ReadXml collects Hint attributes and the element text, and SetRegex then
 * tries the static NativeRegexEngine when UseNativeEngine is "1", falling back to a managed Regex
 * otherwise. Match and IsMatch first reject input containing none of the hints, then run whichever
 * engine was created, optionally timed through ProfilerHandle. Subclasses set case-insensitivity
 * in their constructors or read an extra PrimaryIndex attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MeldeTia
{
	public class SerializableRegex : IXmlSerializable
	{
		IArchiveReader _NativeRegex;
		int _FastRegexGroupCount;
		Regex _ManagedRegex;
		string _Expression;
		List<string> _Hints;

		/// <summary>
		/// When this is null, every instance uses the managed engine.
		/// </summary>
		public static NativeEngine NativeRegexEngine;

		internal Profiler.ProfilerSession ProfilerHandle;
		/// <summary>
		/// Subclass constructors set this so that it is in effect when ReadXml calls SetRegex; the
		/// string constructor ignores it.
		/// </summary>
		protected bool IsCaseInsensitive;

		class SlowMatchWrapper : RegexMatch
		{
			Match _Match;
			MatchGroup[] _CachedGroups;

			public SlowMatchWrapper(Match match)
			{
				_Match = match;
			}
			MatchGroup TranslateGroup(Group g)
			{
				return new MatchGroup() { Offset = g.Index, Length = g.Length, Content = g.Value };
			}

			public bool Success { get { return _Match?.Success ?? false; } }
			/// <summary>
			/// Groups are translated once, on first access, and cached; a null Match yields Success
			/// false and no groups.
			/// </summary>
			public MatchGroup[] Groups { get { return _CachedGroups ?? (_CachedGroups = _Match?.Groups?.OfType<Group>()?.Select(TranslateGroup)?.ToArray() ?? new MatchGroup[0]); } }
		}

		class DummyMatchImpl : RegexMatch
		{
			public bool Success { get { return false; } }
			public MatchGroup[] Groups { get; } = new MatchGroup[0];
		}
		static readonly DummyMatchImpl DummyMatch = new DummyMatchImpl();

		class FastMatchWrapper : RegexMatch
		{
			public FastMatchWrapper(bool match, MatchGroup[] groups)
			{
				Success = match;
				Groups = groups;
			}

			public bool Success { get; }
			public MatchGroup[] Groups { get; }
		}

		protected void SetRegex(string str, bool ignoreCase, bool useNativeEngine)
		{
			_Expression = str;
			if(useNativeEngine)
			{
				_NativeRegex = NativeRegexEngine?.TryCreate(str, ignoreCase ? ToggleMode.Enabled : ToggleMode.Disabled);
				if(_NativeRegex != null)
					_FastRegexGroupCount = _NativeRegex.Count;
			}
			// Runs when the native engine was not requested or TryCreate returned null.
			if(_NativeRegex == null)
				_ManagedRegex = new Regex(str, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.Compiled);
		}
		public override string ToString()
		{
			return _Expression ?? "empty";
		}

		public SerializableRegex()
		{
		}
		public SerializableRegex(string regex)
		{
			SetRegex(regex, false, false);
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		public virtual void ReadXml(XmlReader reader)
		{
			string useNativeEngine = reader.GetAttribute("UseNativeEngine");
			string hint = reader.GetAttribute("Hint");
			if(!string.IsNullOrEmpty(hint))
			{
				_Hints = new List<string>();
				// Hints come from Hint, Hint2, Hint3 and so on, stopping at the first missing or
				// empty one: Hint="a" Hint2="b" gives [a, b].
				int pos = 2;
				while(!string.IsNullOrEmpty(hint))
				{
					_Hints.Add(hint);
					hint = reader.GetAttribute("Hint" + pos.ToString());
					pos++;
				}
			}

			SetRegex(reader.ReadElementContentAsString(), IsCaseInsensitive, useNativeEngine == "1");
		}

		/// <summary>
		/// With no hints, or a null string, the regex must still be run; otherwise one hint
		/// occurring as a substring is enough.
		/// </summary>
		public bool HintMatches(string str)
		{
			if(_Hints == null || str == null)
				return true;
			foreach(string hint in _Hints)
			{
				if(str.Contains(hint))
					return true;
			}
			return false;
		}

		public void WriteXml(XmlWriter writer)
		{
			if(_Expression != null)
				writer.WriteString(_Expression);
		}

		public virtual RegexMatch Match(string str)
		{
			using(ProfilerHandle?.Begin(str, true))
			{
				if(str == null)
					str = "";
				if(!HintMatches(str))
					return DummyMatch;

				if(_NativeRegex != null)
				{
					// The array is sized by the native group count, passed in together with its
					// length, and exposed as the result's Groups.
					MatchGroup[] groups = new MatchGroup[_FastRegexGroupCount];
					return new FastMatchWrapper(_NativeRegex.Open(str, groups, groups.Length), groups);
				}

				return new SlowMatchWrapper(_ManagedRegex?.Match(str));
			}
		}

		public virtual bool IsMatch(string str)
		{
			using(ProfilerHandle?.Begin(str, false))
			{
				if(str == null)
					str = "";

				if(!HintMatches(str))
					return false;
				if(_NativeRegex != null)
					return _NativeRegex.IsOpen(str ?? "");
				return _ManagedRegex?.IsMatch(str ?? "") ?? false;
			}
		}
	}

	public class SerializableRegexNocase : SerializableRegex
	{
		public SerializableRegexNocase()
		{
			IsCaseInsensitive = true;
		}
	}

	public class SerializableRegexNocaseWithIndex : SerializableRegexNocase
	{
		public override void ReadXml(XmlReader reader)
		{
			// int.Parse throws when PrimaryIndex is absent or not an integer, before the pattern
			// is read.
			PrimaryIndex = int.Parse(reader.GetAttribute("PrimaryIndex"));
			base.ReadXml(reader);
		}
		public int PrimaryIndex;
	}

	public class SerializableCompiledRegex : SerializableRegex
	{
	}

	public class SerializableCompiledRegexWithIndex : SerializableCompiledRegex
	{
		public override void ReadXml(XmlReader reader)
		{
			PrimaryIndex = int.Parse(reader.GetAttribute("PrimaryIndex"));
			base.ReadXml(reader);
		}
		public int PrimaryIndex;
	}

}
