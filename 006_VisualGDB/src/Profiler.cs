/*
 * Accumulates regex matching time per pattern string. AttachProfiler gives a SerializableRegex a
 * session, and each Match or IsMatch call opens a TimingScope. The scope's Dispose adds the
 * elapsed local-clock time to the entry keyed by that string, counting Match calls as PrimaryTime
 * and IsMatch calls as SecondaryTime.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;

public class Profiler
{
	public ProfileEntry[] Entries
	{
		get
		{
			return _AllCounters.Values.ToArray();
		}
	}
	Dictionary<string, ProfileEntry> _AllCounters = new Dictionary<string, ProfileEntry>();

	private void Record(string str, bool isMatch, TimeSpan d)
	{
		// Locks the dictionary so that concurrent scopes can add and update entries.
		lock(_AllCounters)
		{
			ProfileEntry counter = _AllCounters.GetOrInsert(str, key => new ProfileEntry() { Name = key });
			counter.AddTime(d, isMatch);
		}
	}

	internal class ProfilerSession
	{
		public Profiler Owner;
		public string ScopeName;

		public IDisposable Begin(string str, bool isMatch)
		{
			return new TimingScope(Owner, ScopeName, str, isMatch);
		}
	}

	class TimingScope : IDisposable
	{
		DateTime _Start = DateTime.Now;
		Profiler _Owner;
		string _RegexStr;
		bool _IsMatch;

		public TimingScope(Profiler owner, string regexStr, string str, bool isMatch)
		{
			_Owner = owner;
			_RegexStr = regexStr;
			_IsMatch = isMatch;
		}
		public void Dispose()
		{
			_Owner.Record(_RegexStr, _IsMatch, DateTime.Now - _Start);
		}
	}

	public void AttachProfiler(SerializableRegex rx, string regexStr)
	{
		rx.ProfilerHandle = new ProfilerSession() { Owner = this, ScopeName = regexStr };
	}

	public class ProfileEntry
	{
		public string Name;
		public TimeSpan PrimaryTime;
		public TimeSpan SecondaryTime;

		public TimeSpan TotalTime
		{
			get
			{
				return PrimaryTime + SecondaryTime;
			}
		}

		internal void AddTime(TimeSpan d, bool isMatch)
		{
			if(isMatch)
				PrimaryTime += d;
			else
				SecondaryTime += d;
		}
		public override string ToString()
		{
			// Example: 30 ms of Match and 12 ms of IsMatch print "name: 42 msec (12 + 30)", with
			// secondary time first.
			return $"{Name}: {TotalTime.TotalMilliseconds:f0} msec ({SecondaryTime.TotalMilliseconds:f0} + {PrimaryTime.TotalMilliseconds:f0})";
		}
	}
}
