/*
 * Holds an XML-serializable model of integration test sets: a set holds tests, an embedded test
 * holds an ordered list of steps, and each concrete step renders its own one-line summary through
 * ToString and raises PropertyChanged for WPF bindings. The XmlInclude attributes let
 * XmlSerializer write and read the derived types through base-typed properties, while XmlIgnore
 * marks runtime or editor-only state. Several bool properties are views over a nullable or
 * zero-valued field, and setting them writes a placeholder value. VerifyTimeLabel converts between
 * stored tick counts and display text according to its display mode.
 * DispatcherObservableCollection raises collection-change events on a given dispatcher's thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch;
using System.Xml.Serialization;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Embedded.IntegrationTests
{
	public class VisualGDBTestSet
	{
		/// <summary>
		/// Entries are typed as Test, so the derived EmbeddedIntegrationTest can only be serialized
		/// here because of the XmlInclude on Test.
		/// </summary>
		public ObservableCollection<Test> Tests { get; } = new ObservableCollection<Test>();

		[XmlInclude(typeof(EmbeddedIntegrationTest))]
		public class Test
		{
			public string Name { get; set; }
			public string Description { get; set; }
		}
		public class EmbeddedIntegrationTest : Test
		{
			/// <summary>
			/// Dispatcher.CurrentDispatcher is taken on the thread that constructs the test, so
			/// step-list change events are later marshalled back to that thread.
			/// </summary>
			public DispatcherObservableCollection<TestStep> Steps { get; } = new DispatcherObservableCollection<TestStep>(System.Windows.Threading.Dispatcher.CurrentDispatcher);
			
			/// <summary>
			/// Unknown is what CreateBreakpoint.RequestType reports while no request object is set.
			/// </summary>
			public enum BreakpointRequestType
			{
				Unknown,
				Function,
				CodeTag,
			}

			[XmlInclude(typeof(BreakpointRequest.Function)), XmlInclude(typeof(BreakpointRequest.CodeTag))]
			public abstract class BreakpointRequest
			{
				/// <summary>
				/// Type is derived from the concrete subclass, so it is not serialized; the
				/// subclass name written by XmlSerializer already carries it.
				/// </summary>
				[XmlIgnore]
				public abstract BreakpointRequestType Type { get; }
				public abstract override string ToString();

				public class Function : BreakpointRequest
				{
					public string Name { get; set; }
					public override BreakpointRequestType Type => BreakpointRequestType.Function;
					public override string ToString() => Name + "()";
				}

				public class CodeTag : BreakpointRequest
				{
					public string Name { get; set; }
					public string RelativeFilePath { get; set; }
					public override BreakpointRequestType Type => BreakpointRequestType.CodeTag;
					/// <summary>
					/// With Name "loop" this yields " a line tagged with 'loop' in " followed by
					/// the escaped path, which CreateBreakpoint inserts after "in".
					/// </summary>
					public override string ToString() => " a line tagged with '" + Name + "' in " + PathUtils.EscapeFilePathForDisplay(RelativeFilePath);
				}
			}

			/// <summary>
			/// Every concrete step type stored in Steps must be listed here, or XmlSerializer
			/// rejects it.
			/// </summary>
			[XmlInclude(typeof(CreateBreakpoint)), XmlInclude(typeof(ResumeExecution)), XmlInclude(typeof(ModifyBreakpoint)), XmlInclude(typeof(RunGDBCommand))
				, XmlInclude(typeof(SetExpressionValue)), XmlInclude(typeof(SetNextStatement)), XmlInclude(typeof(CheckCondition)), XmlInclude(typeof(VerifyLocation)),
				XmlInclude(typeof(CreateTimeLabel)), XmlInclude(typeof(VerifyTimeLabel))]
			public abstract class TestStep : INotifyPropertyChanged
			{
				public abstract override string ToString();
				public event PropertyChangedEventHandler PropertyChanged;

				bool _IsEditing;
				[XmlIgnore]
				public virtual bool IsEditing
				{
					get => _IsEditing;
					set
					{	
						// Summary is raised here because it is computed on each read and has no
						// notification of its own, so bound summary text refreshes when editing is
						// toggled.
						_IsEditing = value;
						OnPropertyChanged(nameof(IsEditing));
						OnPropertyChanged(nameof(Summary));
					}
				}

				public string Summary => ToString();
				protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				public string ClassName => GetType().Name;

				/// <summary>
				/// Status is runtime progress only and is excluded from the XML.
				/// </summary>
				private TrackableTaskStatus _Status;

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
					public override string ToString()
					{
						return $"Create breakpoint #{BreakpointNumber} in {BreakpointRequest}";
					}

					/// <summary>
					/// The getter maps a null request to Unknown. The setter returns early on the
					/// same kind, so reselecting it keeps the entered name. Otherwise it replaces
					/// the request with a fresh empty instance, discarding name and path. Setting
					/// Unknown leaves the request as it is but still raises the notification.
					/// </summary>
					[XmlIgnore]
					public BreakpointRequestType RequestType
					{
						get => BreakpointRequest?.Type ?? BreakpointRequestType.Unknown;
						set
						{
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
						string s;
						switch (Type)
						{
							case ResumeExecutionType.Continue:
								s = "Continue";
								break;
							case ResumeExecutionType.StepInto:
								s = "Step into";
								break;
							case ResumeExecutionType.StepOver:
								s = "Step over";
								break;
							case ResumeExecutionType.StepOut:
								s = "Step out";
								break;
							default:
								s = "Unknown step mode";
								break;
						}
						// For StepOver with ExpectedBreakpoint 2 the summary is "Step over and
						// expect breakpoint #2 to trigger".
						if (ExpectedBreakpoint != null)
							s += $" and expect breakpoint #{ExpectedBreakpoint} to trigger";
						return s;
					}

					/// <summary>
					/// Enabling stores 0 as a placeholder number, and disabling clears it to null.
					/// Both GUI-facing properties are notified because each reads
					/// ExpectedBreakpoint.
					/// </summary>
					[XmlIgnore]
					public bool HasBreakpoint
					{
						get => ExpectedBreakpoint != null;
						set
						{
							if (HasBreakpoint == value)
								return;
							if (value)
								ExpectedBreakpoint = 0;
							else
								ExpectedBreakpoint = null;
							OnPropertyChanged(nameof(ExpectedBreakpoint));
							OnPropertyChanged(nameof(ExpectedBreakpointForGUI));
						}
					}

					/// <summary>
					/// Null writes are ignored, so clearing the edit box keeps the expectation;
					/// only HasBreakpoint can set it back to null.
					/// </summary>
					[XmlIgnore]
					public int? ExpectedBreakpointForGUI
					{
						get => ExpectedBreakpoint;
						set
						{
							if (value != null)
								ExpectedBreakpoint = value;
						}
					}


					/// <summary>
					/// Also notifies Type so controls bound to it refresh when editing starts or
					/// ends.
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
					private BreakpointAction _Action;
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
					public override string ToString()
					{
						return $"{Action} breakpoint #{BreakpointNumber}";
					}
				}

				public class RunGDBCommand : TestStep
				{
					/// <summary>
					/// Both setters also raise RegexMatches because its result depends on Command
					/// and OptionalReplyRegex.
					/// </summary>
					public string Command { get => _Command; set {
							_Command = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Command))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RegexMatches)));
						} }
					public string OptionalReplyRegex { get => _OptionalReplyRegex; set {
							_OptionalReplyRegex = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OptionalReplyRegex))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RegexMatches)));
						} }

					private string _Command;

					private string _OptionalReplyRegex;


					/// <summary>
					/// Reply lines checked by RegexMatches; its setter raises no notification.
					/// </summary>
					[XmlIgnore]
					public string[] ReferenceReply { get; set; }

					public override string ToString()
					{
						string s = "Run '" + Command + "'";
						if (!string.IsNullOrEmpty(OptionalReplyRegex))
							s += " and expect reply to match '" + OptionalReplyRegex + "'";
						return s;
					}

					/// <summary>
					/// Null means no expected reply. Enabling stores an empty pattern, which
					/// ToString treats as absent.
					/// </summary>
					[XmlIgnore]
					public bool HasRegex { get => OptionalReplyRegex != null;
						set
						{
							if (HasRegex == value)
								return;
							OptionalReplyRegex = value ? "" : null;
							OnPropertyChanged(nameof(HasRegex));
						}

					}

					/// <summary>
					/// True when there is no pattern or no reference reply, otherwise true if any
					/// line matches. An invalid pattern makes the Regex constructor throw, which
					/// yields false. An empty pattern matches every line, but an empty reply array
					/// still gives false.
					/// </summary>
					public bool RegexMatches
					{
						get
						{
							try
							{
								if (OptionalReplyRegex == null || ReferenceReply == null)
									return true;
								var regex = new System.Text.RegularExpressions.Regex(OptionalReplyRegex);
								foreach (var line in ReferenceReply)
									if (regex.IsMatch(line))
										return true;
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
					public override string ToString()
					{
						return "Set '" + Expression + "' to '" + Value + "'";
					}
				}

				public class SetNextStatement : TestStep
				{
					public string TagName { get; set; }
					public string RelativeFilePath { get; set; }
					public override string ToString()
					{
						return "Set next statement to '" + TagName + "' in " + PathUtils.EscapeFilePathForDisplay(RelativeFilePath);
					}
				}
				
				public class CheckCondition : TestStep
				{
					public string Condition { get; set; }
					public override string ToString()
					{
						return "Check the '" + Condition + "' condition";
					}
				}
				
				public class VerifyLocation : TestStep
				{
					public string[] CallStackFunctions;
					/// <summary>
					/// With {"main","foo","bar"} this gives "Check that the current function is
					/// 'main' [+check 2 next frames]"; with null the name is empty.
					/// </summary>
					public override string ToString() => "Check that the current function is '" + CallStackFunctions?.FirstOrDefault() + "'" + ((CallStackFunctions?.Length ?? 0) > 1 ? $" [+check {CallStackFunctions.Length - 1} next frames]" : "");

					public string CallStackFunctionsAsText
					{
						// The getter joins frames with CRLF. The setter splits on CR or LF,
						// dropping empty pieces before trimming, so a whitespace-only line
						// survives as an empty string; null text gives an empty array.
						get => string.Join("\r\n", (CallStackFunctions).EnsureNotNull().ToArray());
						set => CallStackFunctions = (value ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
					}
				}

				public class CreateTimeLabel : TestStep
				{
					public int LabelNumber { get; set; }
					public string LabelName { get; set; }
					public override string ToString()
					{
						return "Start counting time for '" + LabelName + "'";
					}

					/// <summary>
					/// Runtime value only, neither serialized nor public.
					/// </summary>
					[XmlIgnore]
					internal ulong Timestamp;

					[XmlIgnore]
					public string AddCheckText => "Check time passed since '" + LabelName + "'";
				}

				public class VerifyTimeLabel : TestStep
				{
					public int LabelNumber { get; set; }
					/// <summary>
					/// Serialized public fields; 0 in either one means that bound is not enforced.
					/// </summary>
					public ulong MaxTicks, MinTicks;

					[XmlIgnore]
					public NormalizedTimeUnit TimeUnit;

					/// <summary>
					/// Serialized basis for Percent mode; 0 disables the percent conversion in
					/// ParseValue and FormatValue.
					/// </summary>
					public ulong ReferenceTime;

					[XmlIgnore]
					public string ResolvedLabelName { get; set; }

					public override string ToString()
					{
						string labelName;
						// LabelNumber -1 refers to the previous event rather than a named label.
						if (LabelNumber == -1)
							labelName = "the previous event";
						else
							labelName = "'" + ResolvedLabelName + "'";

						// MaxTicks 500 and MinTicks 0 in tick mode give "...is less than 500" with
						// no lower clause.
						var ret = "Verify that time passed since " + labelName + " is less than " + FormatValue(MaxTicks, false);
						if (MinTicks != 0)
							ret += " and more than " + FormatValue(MinTicks, false);

						return ret;
					}

					[XmlIgnore]
					public bool UpperBoundEnforced
					{
						// Enabling stores 1, the smallest value that is not the "disabled" 0.
						get => MaxTicks != 0;
						set
						{
							if (UpperBoundEnforced == value)
								return;

							if (value)
								MaxTicks = 1;
							else
								MaxTicks = 0;

							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpperBoundEnforced)));
						}
					}

					[XmlIgnore]
					public bool LowerBoundEnforced
					{
						get => MinTicks != 0;
						set
						{
							if (LowerBoundEnforced == value)
								return;

							if (value)
								MinTicks = 1;
							else
								MinTicks = 0;

							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LowerBoundEnforced)));
						}
					}

					private TimeDisplayMode _TimeDisplayMode;

					[XmlIgnore]
					public TimeDisplayMode TimeDisplayMode
					{
						get => _TimeDisplayMode;
						set
						{
							_TimeDisplayMode = value;
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeDisplayMode)));

							// A new display mode changes the text form of every bound value and
							// the suffix, so all of them are re-notified.
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LowerBoundValue)));
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpperBoundValue)));
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Suffix)));
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTimeValue)));
						}
					}

					public string Suffix
					{
						get
						{
							// The default branch covers tick mode and any other value.
							switch (TimeDisplayMode)
							{
								case TimeDisplayMode.Seconds:
									return "";
								case TimeDisplayMode.Percent:
									return "%";
								default:
									return " cycles";
							}
						}
					}

					/// <summary>
					/// Seconds mode uses TimeUnit.Parse and Percent mode scales an integer
					/// percentage: ReferenceTime 2000 and "25" give 500. Without a TimeUnit or with
					/// ReferenceTime 0 it falls through to raw ticks. Malformed text throws to the
					/// caller.
					/// </summary>
					private ulong ParseValue(string value)
					{
						switch (TimeDisplayMode)
						{
							case TimeDisplayMode.Seconds:
								if (TimeUnit != null)
									return (ulong)TimeUnit.Parse(value);
								break;

							case TimeDisplayMode.Percent:
								if (ReferenceTime != 0)
								{
									var percentages = uint.Parse(value);
									return ReferenceTime * percentages / 100;
								}
								break;
						}

						return ulong.Parse(value);
					}

					/// <summary>
					/// isRefTime forces Percent mode to show ticks, since the reference time as a
					/// percent of itself would always be 100. Percent uses integer division: 333 of
					/// 2000 shows 16, which parses back to 320.
					/// </summary>
					private string FormatValue(ulong value, bool isRefTime = false)
					{
						var displayMode = TimeDisplayMode;

						if (displayMode == TimeDisplayMode.Percent && isRefTime)
							displayMode = TimeDisplayMode.Ticks;

						switch (displayMode)
						{
							case TimeDisplayMode.Seconds:
								if (TimeUnit != null)
									return TimeUnit.FormatValue((long)value);
								break;

							case TimeDisplayMode.Percent:
								if (ReferenceTime != 0)
								{
									var percentages = value * 100 / ReferenceTime;
									return percentages.ToString();
								}
								break;
						}

						return value.ToString();
					}

					[XmlIgnore]
					public string UpperBoundValue
					{
						get => FormatValue(MaxTicks);
						set
						{
							// A parse failure is swallowed and leaves MaxTicks unchanged. The
							// notification still fires, so the box re-reads the stored value.
							try
							{
								MaxTicks = ParseValue(value);
							}
							catch
							{ }
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpperBoundValue)));
						}
					}

					/// <summary>
					/// Read-only display of ReferenceTime, shown in ticks when in Percent mode.
					/// </summary>
					[XmlIgnore]
					public string CurrentTimeValue
					{
						get => FormatValue(ReferenceTime, true);
					}

					[XmlIgnore]
					public string LowerBoundValue
					{
						get => FormatValue(MinTicks);
						// Mirrors UpperBoundValue: unparsable text keeps the old MinTicks and the
						// box is refreshed anyway.
						set
						{
							try
							{
								MinTicks = ParseValue(value);
							}
							catch
							{ }

							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LowerBoundValue)));
						}
					}
				}
			}
		}
	}
}

/// <summary>
/// The overriding event takes all CollectionChanged subscriptions. OnCollectionChanged raises it
/// through Dispatcher.Invoke, which blocks until handlers finish on the dispatcher thread, or
/// directly when no dispatcher was given.
/// </summary>
public class DispatcherObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
	readonly System.Windows.Threading.Dispatcher _Dispatcher;
	public DispatcherObservableCollection(System.Windows.Threading.Dispatcher dispatcher) => _Dispatcher = dispatcher;
	public override event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;
	protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
		if (_Dispatcher != null)
			_Dispatcher.Invoke(new System.Action(() => CollectionChanged?.Invoke(this, e)));
		else
			CollectionChanged?.Invoke(this, e);
	}
}
