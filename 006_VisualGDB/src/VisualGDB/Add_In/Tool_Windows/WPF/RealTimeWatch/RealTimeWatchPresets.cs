/*
 * Persisted preset and preference types for real-time watches, plus two ways to format tick
 * counts. Presets are plain serializable objects; the members marked XmlIgnore hold runtime-only
 * state. DynamicRealTimeWatchPreset adds change notification for IsActive and Watches.
 * TicksTimeUnit prints raw tick counts, optionally with K/M/G suffixes, while NormalizedTimeUnit
 * converts ticks into ns/us/ms/sec using TicksPerSecond and parses such strings back into ticks.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class RealTimeWatchPreset
    {
        public string Name { get; set; }

        [XmlIgnore]
        public bool IsUnsaved;

        [XmlIgnore]
        public bool IsTemporary;

        public virtual SavedRealTimeWatch[] Watches { get; set; }

        public override string ToString()
        {
            return Name;
        }

    }

    public class DynamicRealTimeWatchPreset : RealTimeWatchPreset, INotifyPropertyChanged
    {
        public string UniqueID;

        private bool _IsActive;
        public bool IsActive
        {
            get { return _IsActive; }
            set { _IsActive = value; OnPropertyChanged("IsActive"); }
        }

        public override SavedRealTimeWatch[] Watches
        {
            get
            {
                return base.Watches;
            }
            set
            {
                base.Watches = value;
                // Only replacing the whole array raises the notification; changing its elements
                // does not.
                OnPropertyChanged("Watches");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }


    public class RealTimeWatchPreferences
    {
        public RealTimeWatchPreset[] Presets;
        public RealTimeWatchPreset ImplicitPreset;
        public string[] ActiveDynamicPresets;
        public bool StopOnOverflow;
    }

    public class TicksTimeUnit : IRealTimeTimeUnit
    {
        public bool ShortForm;

        public string SelectableName
        {
            get
            {
                if (ShortForm)
                    return "Ticks (short)";
                else
                    return "Ticks (full)";
            }
        }

        /// <summary>
        /// Counts how many times the number divides evenly by 10. Zero returns 0 early, because the
        /// loop would otherwise never end. Example: 1200 gives 2, and -300 gives 2, since the C#
        /// remainder of -300 by 10 is 0.
        /// </summary>
        public static int CountTrailingDecimalZeroes(long number)
        {
            if (number == 0)
                return 0;

            int ret = 0;

            while (true)
            {
                if (number % 10 != 0)
                    break;
                number /= 10;
                ret++;
            }

            return ret;
        }

        public string FormatValue(long number)
        {
            char[] suffices = new char[] { 'K', 'M', 'G' };

            // A suffix is used only for whole groups of three zeroes, capped at G. Example:
            // 5000000 has 6 zeroes, giving "5M ticks"; 1200 has 2 zeroes, giving 0 groups, so no
            // suffix.
            int decimalPlaces = Math.Min(CountTrailingDecimalZeroes(number) / 3, suffices.Length);
            if (decimalPlaces > 0)
                return String.Format("{0}{1} ticks", number / Math.Pow(10, decimalPlaces * 3), suffices[decimalPlaces - 1]);
            else if (ShortForm && number >= 10000)
            {
                long left = number;
                foreach (var s in suffices)
                {
                    left /= 1000;
                    if (left < 10000)
                        return String.Format("{0}{1} ticks", left / Math.Pow(10, decimalPlaces * 3), s);
                }
            }

            // Reached by full-form numbers without whole zero groups, by numbers below 10000, and
            // by short-form numbers still at or above 10000 after three divisions.
            return String.Format("{0} ticks", number);
        }

        public static TicksTimeUnit Short = new TicksTimeUnit() { ShortForm = true };
        public static TicksTimeUnit Long = new TicksTimeUnit() { ShortForm = false };
    }

    public class NormalizedTimeUnit : IRealTimeTimeUnit
    {
        public double TicksPerSecond;

        public string SelectableName
        {
            get { return "Real time"; }
        }

        /// <summary>
        /// Converts to nanoseconds, then moves up one unit while the value is 10000 or more.
        /// Example: TicksPerSecond 1e6 and 50000 ticks give 5e7 ns, then 50000 us, then "50 ms".
        /// </summary>
        public string FormatValue(long number)
        {
            // Zero is printed without a unit.
            if (number == 0)
                return "0";

            string[] suffices = new string[] { "ns", "us", "ms" };
            double value = number / TicksPerSecond * 1000000000;
            foreach (var s in suffices)
            {
                if (value < 10000)
                    return String.Format("{0:f0} {1}", Math.Round(value), s);
                value /= 1000;
            }

            return String.Format("{0:f0} sec", Math.Round(value));
        }

        /// <summary>
        /// ratio starts as nanoseconds per tick and is divided by 1000 for each suffix that does
        /// not match, so it becomes units per tick. Example: TicksPerSecond 1e6 gives ratio 1000,
        /// and "5 ms" yields 5 / 0.001 = 5000 ticks. The number must be an integer for long.Parse.
        /// Text without one of these suffixes is parsed as a plain tick count.
        /// </summary>
        public long Parse(string value)
        {
            string[] suffices = new string[] { "ns", "us", "ms" };
            double ratio = (1.0 / TicksPerSecond) * 1000000000;
            foreach (var s in suffices)
                if (value.EndsWith(s))
                {
                    long rawValue = long.Parse(value.Substring(0, value.Length - s.Length).Trim());
                    return (long)Math.Round(rawValue / ratio);
                }
                else
                    ratio /= 1000;

            return long.Parse(value);
        }
    }
}
