/*
 * Models a serializable set of named tests, where an embedded integration test is an ordered
 * collection of steps: creating or modifying breakpoints, resuming execution, running GDB
 * commands, setting values, checking conditions, verifying the call stack and measuring time. The
 * XmlInclude attributes on the base classes let XmlSerializer write and read the derived step and
 * breakpoint-request types, while XmlIgnore members hold editor or runtime state that is never
 * saved. Each step raises PropertyChanged so a bound editor can refresh, and its Summary text
 * comes from its ToString override. Timing checks store bounds as raw ticks and convert them to
 * and from seconds or percentages of a reference time for display.
 */
using MeldeTia.Tools;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch;

namespace VisualGDB.Backend.EmbeddedIntegrationTests
{
  public class VisualGDBTestSet
  {
    /// <summary>
    /// Lets a Tests collection typed as Test hold EmbeddedIntegrationTest instances when
    /// serialized.
    /// </summary>
    [XmlInclude(typeof(EmbeddedIntegrationTest))]
    public class Test
    {
      public string Name { get; set; }
      public string Description { get; set; }
    }

    /// <summary>
    /// Get-only collection; XmlSerializer fills an existing collection by adding items, so no
    /// setter is needed.
    /// </summary>
    public ObservableCollection<Test> Tests { get; } = new ObservableCollection<Test>();

    public class EmbeddedIntegrationTest : Test
    {
      public TestStepCollection<TestStep> Steps { get; } = new TestStepCollection<TestStep>();

      [XmlInclude(typeof(BreakpointRequest.Function))]
      [XmlInclude(typeof(BreakpointRequest.CodeTag))]
      public abstract class BreakpointRequest
      {
        /// <summary>
        /// Derived from the concrete subclass, so it carries no data of its own to save.
        /// </summary>
        [XmlIgnore]
        public abstract BreakpointRequestType Type { get; }

        public abstract override string ToString();

        public class Function : BreakpointRequest
        {
          public string Name { get; set; }

          public override BreakpointRequestType Type => BreakpointRequestType.Function;
          /// <summary>
          /// A Function request named "main" yields "main()", so its CreateBreakpoint summary reads
          /// "Create breakpoint #1 in main()".
          /// </summary>
          public override string ToString() => $"{Name}()";
        }

        public class CodeTag : BreakpointRequest
        {
          public string Name { get; set; }
          public string RelativeFilePath { get; set; }

          public override BreakpointRequestType Type => BreakpointRequestType.CodeTag;

          public override string ToString() => $" a line tagged with '{Name}' in {PathDisplayHelper.ToVisualGDBRichString(RelativeFilePath)}";
        }
      }

      [XmlInclude(typeof(CreateBreakpoint))]
      [XmlInclude(typeof(ResumeExecution))]
      [XmlInclude(typeof(ModifyBreakpoint))]
      [XmlInclude(typeof(RunGDBCommand))]
      [XmlInclude(typeof(SetExpressionValue))]
      [XmlInclude(typeof(SetNextStatement))]
      [XmlInclude(typeof(CheckCondition))]
      [XmlInclude(typeof(VerifyLocation))]
      [XmlInclude(typeof(CreateTimeLabel))]
      [XmlInclude(typeof(VerifyTimeLabel))]
      public abstract class TestStep : INotifyPropertyChanged
      {
        private bool _IsEditing;
        private TrackableTaskStatus _Status;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Also raises Summary so the displayed text is rebuilt whenever edit mode toggles.
        /// </summary>
        [XmlIgnore]
        public virtual bool IsEditing
        {
          get => _IsEditing;
          set
          {
            _IsEditing = value;
            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(Summary));
          }
        }


        /// <summary>
        /// Read-only, so XmlSerializer skips it; it always reflects the current ToString of the
        /// concrete step.
        /// </summary>
        public string Summary => ToString();

        public abstract override string ToString();

        protected void OnPropertyChanged(string name)
        {
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Runtime type name, for example "ResumeExecution" for a resume step.
        /// </summary>
        public string ClassName => GetType().Name;

        [XmlIgnore]
        public TrackableTaskStatus Status
        {
          get => _Status;
          set
          {
            _Status = value;
            OnPropertyChanged(nameof(Status));
          }
        }

        public class CreateBreakpoint : TestStep
        {
          public BreakpointRequest BreakpointRequest { get; set; }
          public int BreakpointNumber { get; set; }

          public override string ToString() => $"Create breakpoint #{BreakpointNumber} in {BreakpointRequest}";

          [XmlIgnore]
          public BreakpointRequestType RequestType
          {
            // Reports Unknown while no request object exists.
            get => BreakpointRequest?.Type ?? BreakpointRequestType.Unknown;
            set
            {
              // Reselecting the current type returns early so the existing request, and the name
              // typed into it, is kept. Setting Unknown replaces nothing but still raises the
              // notification.
              if (value == RequestType)
                return;

              if (value == BreakpointRequestType.Function)
                BreakpointRequest = new BreakpointRequest.Function();
              else if (value == BreakpointRequestType.CodeTag)
                BreakpointRequest = new BreakpointRequest.CodeTag();

              OnPropertyChanged(nameof(BreakpointRequest));
            }
          }
        }

        public class ResumeExecution : TestStep
        {
          public ResumeExecutionType Type { get; set; }

          /// <summary>
          /// Null means the step expects no particular breakpoint.
          /// </summary>
          public int? ExpectedBreakpoint { get; set; }

          public override string ToString()
          {
            var ret = Type switch
            {
              ResumeExecutionType.Continue => "Continue",
              ResumeExecutionType.StepInto => "Step into",
              ResumeExecutionType.StepOver => "Step over",
              ResumeExecutionType.StepOut => "Step out",
              _ => "Unknown step mode",
            };

            // For example, StepOver with ExpectedBreakpoint 2 gives "Step over and expect
            // breakpoint #2 to trigger".
            if (ExpectedBreakpoint.HasValue)
              ret += $" and expect breakpoint #{ExpectedBreakpoint} to trigger";

            return ret;
          }

          [XmlIgnore]
          public bool HasBreakpoint
          {
            get => ExpectedBreakpoint.HasValue;
            set
            {
              if (HasBreakpoint == value)
                return;
              // Turning the check on stores 0 as a starting number; turning it off clears the
              // number back to null.
              if (value)
                ExpectedBreakpoint = 0;
              else
                ExpectedBreakpoint = null;

              OnPropertyChanged(nameof(ExpectedBreakpoint));
              OnPropertyChanged(nameof(ExpectedBreakpointForGUI));
            }
          }

          /// <summary>
          /// Editor-facing view of ExpectedBreakpoint whose setter ignores null, so clearing the
          /// input box cannot disable the check; only HasBreakpoint can.
          /// </summary>
          [XmlIgnore]
          public int? ExpectedBreakpointForGUI
          {
            get => ExpectedBreakpoint;
            set
            {
              if (value.HasValue)
                ExpectedBreakpoint = value;
            }
          }

          /// <summary>
          /// Also raises Type so the step-mode display refreshes when edit mode changes.
          /// </summary>
          [XmlIgnore]
          public override bool IsEditing
          {
            get => base.IsEditing;
            set
            {
              base.IsEditing = value;
              OnPropertyChanged(nameof(Type));
            }
          }
        }

        public class ModifyBreakpoint : TestStep
        {
          BreakpointAction _Action;
          public BreakpointAction Action
          {
            get => _Action;
            set
            {
              _Action = value;
              OnPropertyChanged(nameof(Action));
            }
          }
          public int BreakpointNumber { get; set; }
          /// <summary>
          /// Action is printed by its enum name, giving text such as "&lt;Action&gt; breakpoint
          /// #3".
          /// </summary>
          public override string ToString() => $"{Action} breakpoint #{BreakpointNumber}";
        }

        public class RunGDBCommand : TestStep
        {
          string _Command;
          string _OptionalReplyRegex;

          public string Command
          {
            get => _Command;
            set
            {
              _Command = value;
              OnPropertyChanged(nameof(Command));
              // Either edit also raises RegexMatches so a bound match indicator is re-read.
              OnPropertyChanged(nameof(RegexMatches));
            }
          }

          public string OptionalReplyRegex
          {
            get => _OptionalReplyRegex;
            set
            {
              _OptionalReplyRegex = value;
              OnPropertyChanged(nameof(OptionalReplyRegex));
              OnPropertyChanged(nameof(RegexMatches));
            }
          }

          /// <summary>
          /// Reply text used only by RegexMatches; never saved.
          /// </summary>
          [XmlIgnore]
          public string[] ReferenceReply { get; set; }

          public override string ToString()
          {
            var ret = $"Run '{Command}'";
            // An empty regex, as set by HasRegex, is left out of the summary.
            if (!string.IsNullOrEmpty(OptionalReplyRegex))
            {
              ret += $" and expect reply to match '{OptionalReplyRegex}'";
            }
            return ret;
          }

          /// <summary>
          /// Null regex means no reply check; enabling stores an empty pattern, which matches every
          /// line until one is typed.
          /// </summary>
          [XmlIgnore]
          public bool HasRegex
          {
            get => OptionalReplyRegex != null;
            set
            {
              if (HasRegex == value)
                return;

              OptionalReplyRegex = value ? "" : null;
              OnPropertyChanged(nameof(HasRegex));
            }
          }

          /// <summary>
          /// True when no regex or no reference reply exists; otherwise true as soon as any reply
          /// line matches. An invalid pattern throws in the constructor and is caught, giving
          /// false, as does an empty reply array. For example, pattern "^OK" with reply lines
          /// {"error", "OK done"} is true.
          /// </summary>
          public bool RegexMatches
          {
            get
            {
              try
              {
                if (OptionalReplyRegex == null || ReferenceReply == null)
                  return true;

                var rx = new System.Text.RegularExpressions.Regex(OptionalReplyRegex);

                foreach (var line in ReferenceReply)
                {
                  if (rx.IsMatch(line))
                    return true;
                }
                return false;
              }
              catch
              {
                return false;
              }
            }
          }
        }

        public class SetExpressionValue : TestStep
        {
          public string Expression { get; set; }
          public string Value { get; set; }

          public override string ToString() => $"Set '{Expression}' to '{Value}'";
        }

        public class SetNextStatement : TestStep
        {
          public string TagName { get; set; }
          public string RelativeFilePath { get; set; }
          public override string ToString() => $"Set next statement to '{TagName}' in {PathDisplayHelper.ToVisualGDBRichString(RelativeFilePath)}";
        }

        public class CheckCondition : TestStep
        {
          public string Condition { get; set; }
          public override string ToString() => $"Check the '{Condition}' condition";
        }

        public class VerifyLocation : TestStep
        {
          /// <summary>
          /// Public field, so XmlSerializer saves it; the first entry is the expected current
          /// function.
          /// </summary>
          public string[] CallStackFunctions;

          public override string ToString()
          {
            // A null array yields empty quotes, because FirstOrDefault is skipped by the
            // null-conditional operator.
            var ret = $"Check that the current function is '{CallStackFunctions?.FirstOrDefault()}'";
            // With three functions the text ends with "[+check 2 next frames]".
            if ((CallStackFunctions?.Length ?? 0) > 1)
              ret += $" [+check {CallStackFunctions.Length - 1} next frames]";
            return ret;
          }

          public string CallStackFunctionsAsText
          {
            // Joins the entries with CRLF, one function per line, for a multi-line text box.
            get => string.Join("\r\n", CallStackFunctions.EnsureNotNull().ToArray());
            // Splits on CR and LF, drops empty pieces and then trims each one. For example,
            // "main\r\n  foo \r\n\r\n" becomes {"main", "foo"}, and null becomes an empty array.
            set => CallStackFunctions = (value ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
          }
        }

        public class CreateTimeLabel : TestStep
        {
          public int LabelNumber { get; set; }
          public string LabelName { get; set; }

          public override string ToString() => $"Start counting time for '{LabelName}'";

          [XmlIgnore]
          public string AddCheckText => $"Check time passed since '{LabelName}'";

          /// <summary>
          /// Runtime-only tick value; XmlIgnore keeps it out of the saved test.
          /// </summary>
          [XmlIgnore]
          internal ulong Timestamp;
        }

        public class VerifyTimeLabel : TestStep
        {
          public override string ToString()
          {
            string publicLabelName;
            // Label number -1 stands for the previous event; otherwise the resolved name is used
            // when set, or "label N" when it is not.
            if (LabelNumber == -1)
              publicLabelName = "the previous event";
            else
              publicLabelName = "'" + (ResolvedLabelName ?? $"label {LabelNumber}") + "'";

            // With LabelNumber -1, ticks mode, MaxTicks 500 and MinTicks 0, this reads "Verify
            // that time passed since the previous event is less than 500"; a zero MinTicks omits
            // the lower bound.
            string ret = $"Verify that time passed since {publicLabelName} is less than " + FormatValue(MaxTicks);
            if (MinTicks != 0)
              ret += " and more than " + FormatValue(MinTicks);
            return ret;
          }

          public int LabelNumber { get; set; }
          [XmlIgnore]
          public string ResolvedLabelName { get; set; }

          /// <summary>
          /// A bound of 0 means it is not enforced, so enabling one stores 1 as a placeholder and
          /// disabling resets it to 0.
          /// </summary>
          [XmlIgnore]
          public bool UpperBoundEnforced { get => MaxTicks != 0; set { if (UpperBoundEnforced == value) return; if (value) MaxTicks = 1; else MaxTicks = 0; OnPropertyChanged(nameof(UpperBoundEnforced)); } }
          [XmlIgnore]
          public bool LowerBoundEnforced { get => MinTicks != 0; set { if (LowerBoundEnforced == value) return; if (value) MinTicks = 1; else MinTicks = 0; OnPropertyChanged(nameof(LowerBoundEnforced)); } }

          TimeDisplayMode _TimeDisplayMode;
          /// <summary>
          /// Every formatted bound, the suffix and the current time depend on the mode, so all of
          /// them are re-announced.
          /// </summary>
          [XmlIgnore]
          public TimeDisplayMode TimeDisplayMode { get => _TimeDisplayMode; set { _TimeDisplayMode = value; OnPropertyChanged(nameof(TimeDisplayMode)); OnPropertyChanged(nameof(LowerBoundValue)); OnPropertyChanged(nameof(UpperBoundValue)); OnPropertyChanged(nameof(Suffix)); OnPropertyChanged(nameof(CurrentTimeValue)); } }
          /// <summary>
          /// Seconds mode adds no suffix here; ticks and any other mode get " cycles".
          /// </summary>
          public string Suffix => TimeDisplayMode switch { TimeDisplayMode.Seconds => "", TimeDisplayMode.Percent => "%", _ => " cycles" };

          /// <summary>
          /// Seconds mode needs a TimeUnit and percent mode needs a non-zero ReferenceTime;
          /// otherwise the text is parsed as raw ticks. For example, with ReferenceTime 2000, the
          /// input "25" in percent mode gives 2000*25/100 = 500 ticks. Percent input goes through
          /// uint.Parse, so negative or fractional text throws.
          /// </summary>
          private ulong ParseValue(string value)
          {
            switch (TimeDisplayMode)
            {
              case TimeDisplayMode.Seconds when TimeUnit != null:
                return (ulong)TimeUnit.Parse(value);

              case TimeDisplayMode.Percent when ReferenceTime != 0:
                var perc = uint.Parse(value);
                return (ReferenceTime * perc) / 100;

              case TimeDisplayMode.Ticks:
              default:
                return ulong.Parse(value);
            }
          }

          /// <summary>
          /// In percent mode the reference time is shown in ticks, since as a percentage of itself
          /// it would always read 100. Percent output truncates, so 333 ticks of 2000 shows "16".
          /// </summary>
          private string FormatValue(ulong value, bool isRefTime = false)
          {
            var timemode = TimeDisplayMode;
            if (timemode == TimeDisplayMode.Percent && isRefTime)
              timemode = TimeDisplayMode.Ticks;

            switch (timemode)
            {
              case TimeDisplayMode.Seconds when TimeUnit != null:
                return TimeUnit.FormatValue((long)value);

              case TimeDisplayMode.Percent when ReferenceTime != 0:
                return ((value * 100) / ReferenceTime).ToString();

              case TimeDisplayMode.Ticks:
              default:
                return value.ToString();
            }
          }

          [XmlIgnore]
          public string UpperBoundValue
          {
            get => FormatValue(MaxTicks);
            set
            {
              // A parse failure is swallowed and the previous MaxTicks is kept; the notification
              // still fires, so the box redisplays the stored value.
              try
              {
                MaxTicks = ParseValue(value);
              }
              catch
              {
              }
              OnPropertyChanged(nameof(UpperBoundValue));
            }
          }

          /// <summary>
          /// Reference time formatted with isRefTime set, so percent mode shows it in ticks.
          /// </summary>
          [XmlIgnore]
          public string CurrentTimeValue => FormatValue(ReferenceTime, true);

          [XmlIgnore]
          public string LowerBoundValue
          {
            get => FormatValue(MinTicks);
            set
            {
              // As with the upper bound, unparsable text leaves MinTicks unchanged and the box is
              // refreshed.
              try
              {
                MinTicks = ParseValue(value);
              }
              catch
              {
              }
              OnPropertyChanged(nameof(LowerBoundValue));
            }
          }

          /// <summary>
          /// Public fields, so they are saved; 0 means that bound is off.
          /// </summary>
          public ulong MaxTicks, MinTicks;
          [XmlIgnore]
          public NormalizedTimeUnit TimeUnit;
          /// <summary>
          /// Saved tick count that percentages are taken against; 0 makes percent mode behave like
          /// ticks.
          /// </summary>
          public ulong ReferenceTime;

        }
      }

      public enum BreakpointRequestType
      {
        /// <summary>
        /// What CreateBreakpoint.RequestType reports when no request object exists.
        /// </summary>
        Unknown,
        Function,
        CodeTag
      }
    }
  }
}
