/*
 * Holds embedded-debugging preferences as XML-serializable data: a debug method override, PIO
 * settings with per-signal overrides, hardware register filter suggestions and per-register
 * states. XmlInclude registers the three concrete signal override kinds, so XmlSerializer can
 * store them polymorphically. Each override decides whether its signal is high on a given cycle,
 * counting from FirstCycle. Register states live in a dictionary that serialization skips, and the
 * HardwareRegisters property converts it to and from an array.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	[XmlType("com.visualgdb.debug.embedded.preferences")]
	public class EmbeddedDebugSubsystemPreferences : SubsystemPreferences
	{
		public DebugSettingsOverrides OverriddenSettings;

		public class DebugSettingsOverrides
		{
			public DebugMethodReference? DebugMethod;
		}

		public class HardwareRegisterState
		{
			public bool IsFavorite;
			public bool IsLive;
			public long LastUsed;
		}

		public PIOPreferences PIO;

		public class PIOEntryRecord
		{
			public string ID;
			public bool IsFavorite;
			public bool IsExpanded;
		}

		public class SinglePIOPreferences
		{
			public bool ShowFavoritesOnly;
			public StateMachineHandling StateMachineHandling;
		}

		[XmlInclude(typeof(PIOSignalOverride.FixedValue))]
		[XmlInclude(typeof(PIOSignalOverride.PeriodicSignal))]
		[XmlInclude(typeof(PIOSignalOverride.RepeatedSequence))]
		public abstract class PIOSignalOverride
		{
			public int Index;
			public bool IsEnabled;
			/// <summary>
			/// FirstCycle is not serialized, so it reads as zero after loading until something sets
			/// it again.
			/// </summary>
			[XmlIgnore]
			public int FirstCycle;
			public abstract bool IsTrue(int cycleNumber);
			/// <summary>
			/// MemberwiseClone makes a shallow copy, which is enough for the value and string
			/// fields of all three subclasses.
			/// </summary>
			public virtual PIOSignalOverride Clone()
			{
				return (PIOSignalOverride)MemberwiseClone();
			}

			public class FixedValue : PIOSignalOverride
			{
				public bool Value;
				public override bool IsTrue(int cycleNumber) { return Value; }
			}

			public class PeriodicSignal : PIOSignalOverride
			{
				public int Period = 4;
				public int LowPartLength = 2;
				public int Phase;

				public override bool IsTrue(int cycleNumber)
				{
					// Cycles before FirstCycle, or a non-positive period, read as low.
					if (cycleNumber < FirstCycle || Period <= 0)
						return false;
					int t = (cycleNumber - FirstCycle) - Phase;

					// Raising a negative t by whole periods keeps the later % non-negative. For
					// example, with Period 4 and Phase 5, cycle FirstCycle+2 gives t=-3, which
					// becomes 1 and reads low.
					if (t < 0)
						t += ((-t) / Period + 1) * Period;

					// Each period starts with LowPartLength low cycles and then goes high. With
					// the defaults of 4 and 2, offsets 2 and 3 are high.
					return (t % Period) >= LowPartLength;
				}
			}

			public class RepeatedSequence : PIOSignalOverride
			{
				public string Sequence = "0011";

				public override bool IsTrue(int cycleNumber)
				{
					if (cycleNumber < FirstCycle || String.IsNullOrEmpty(Sequence))
						return false;
					// The sequence repeats from FirstCycle. With "0011", cycle FirstCycle+6 maps
					// to index 2, which is high.
					int t = (cycleNumber - FirstCycle) % Sequence.Length;
					return Sequence[t] == '1';
				}
			}
		}

		public class SuggestionCollection
		{
			public string[] HardwareRegisterFilters;
		}

		public SuggestionCollection Suggestions = new SuggestionCollection();

		public class PIOPreferences
		{
			public PIOEntryRecord[] EntryProperties;
			public PIOSignalOverride[] SignalOverrides;
			public SinglePIOPreferences[] Globals;
			public uint ManualPIOEnableMask = 1;
		}
		/// <summary>
		/// The getter builds the array from the dictionary on each call. The setter rebuilds the
		/// dictionary, turning a null name into an empty key and a null state into a new one.
		/// </summary>
		public HardwareRegisterRecord[] HardwareRegisters
		{
			get
			{
				return HardwareRegisterStateDictionary.ArraySelect(kv => new HardwareRegisterRecord { Name = kv.Key, State = kv.Value });
			}
			set
			{
				HardwareRegisterStateDictionary = (value.EnsureNotNull()).ToOverridingDictionary(r => r.Name ?? "", r => r.State ?? new HardwareRegisterState(), null);
			}
		}

		public struct HardwareRegisterRecord
		{
			public string Name;
			public HardwareRegisterState State;
		}

		[XmlIgnore]
		public Dictionary<string, HardwareRegisterState> HardwareRegisterStateDictionary = new Dictionary<string, HardwareRegisterState>();
	}
}
