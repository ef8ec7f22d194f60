using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// Describes one generated configuration file as a named, optionally conditional list of
	/// fragments that are emitted in order.
	/// </summary>
	public struct GeneratedConfigurationFile
	{
		public string Name;
		public Condition Condition;
		public string UndefinedVariableValue;
		public Fragment[] Contents;

		/// <summary>
		/// XmlInclude lists every concrete fragment type so the serializer can read and write the
		/// abstract Contents array; a new subclass must be added here too.
		/// </summary>
		[System.Xml.Serialization.XmlInclude(typeof(Fragment.BasicFragment))]
		[System.Xml.Serialization.XmlInclude(typeof(Fragment.MergeableFragment))]
		[System.Xml.Serialization.XmlInclude(typeof(Fragment.FormattedFragment))]
		public abstract class Fragment
		{
			public abstract void Output(FragmentOutputContext ctx);

			/// <summary>
			/// Basic fragment just outputs some lines
			/// </summary>
			public class BasicFragment : Fragment
			{
				public string[] Lines;

				public override void Output(FragmentOutputContext ctx)
				{
					// A fragment with no Lines element in the XML simply emits nothing.
					if (Lines == null)
						return;
					foreach(var l in Lines)
						ctx.AppendLine(l);
				}
			}
			/// <summary>
			/// Merges the entire content of another fragment
			/// </summary>
			public class MergeableFragment : Fragment
			{
				public string InputName;

				public override void Output(FragmentOutputContext ctx)
				{
					// A merge whose InputName has no generated fragment is skipped silently rather
					// than failing.
					if (ctx.GeneratedConfigurationFragments.TryGetValue(InputName, out var existing))
						ctx.AppendFragment(existing);
				}
			}

			/// <summary>
			/// Advanced fragment takes one or more formatted input lines. Individual formatted line can have its own condition
			/// </summary>
			public class FormattedFragment : Fragment
			{
				/// <summary>
				/// Allows to create extra variables available for the formatted lines based on the other variables or the line counter of another fragment
				/// </summary>
				public IntermediateVariableAssignment[] ExtraVariables;

				/// <summary>
				/// Both assignment kinds must be listed here for ExtraVariables to deserialize.
				/// </summary>
				[System.Xml.Serialization.XmlInclude(typeof(IntermediateVariableAssignment.FormattedVariable))]
				[System.Xml.Serialization.XmlInclude(typeof(IntermediateVariableAssignment.CounterVariable))]
				public abstract class IntermediateVariableAssignment
				{
					public string Variable;
					public abstract string ComputeValue(FragmentOutputContext ctx);

					public class FormattedVariable : IntermediateVariableAssignment
					{
						public string[] InputVariables;
						public string InputFormat;
						public string Separator;
						public override string ComputeValue(FragmentOutputContext ctx)
						{
							if (InputVariables == null || string.IsNullOrEmpty(Variable))
								return null;
							var sb = new System.Text.StringBuilder();
							foreach(var v in InputVariables)
							{
								string val = null;
								// Override values take precedence over system values; a variable
								// found in neither dictionary is skipped.
								if (!(ctx.OverrideDictionary?.TryGetValue(v, out val) ?? false))
									if (!(ctx.SystemDictionary?.TryGetValue(v, out val) ?? false))
										continue;
								// Empty values are dropped, so the separator only ever sits
								// between non-empty parts, e.g. "a", "", "b" with ";" gives "a;b".
								if (!string.IsNullOrEmpty(val))
								{
									if (sb.Length > 0 && !string.IsNullOrEmpty(Separator))
										sb.Append(Separator);
									if (string.IsNullOrEmpty(InputFormat))
										sb.Append(val);
									else
										sb.AppendFormat(InputFormat, val);
								}
							}
							return sb.ToString();
						}
					}
					public class CounterVariable : IntermediateVariableAssignment
					{
						public string FragmentID;
						public string Format;
						public int Divisor = 1;

						public override string ComputeValue(FragmentOutputContext ctx)
						{
							// Without a FragmentID the counter reads the line count of the
							// fragment currently being output.
							var id = FragmentID ?? ctx.ThisFragmentID;
							// A non-positive Divisor returns null, so the variable is left
							// undefined instead of dividing by zero.
							if (id == null || Divisor <= 0)
								return null;
							int e = 0;
							if (ctx.GeneratedConfigurationFragments.TryGetValue(id, out var existing))
								e = existing.OutputLineCount;
							// Integer division: 7 lines with Divisor 2 gives "3"; a missing
							// fragment counts as 0.
							return string.Format(Format ?? "{0}", e / Divisor);
						}
					}
				}

				/// <summary>
				/// The lines the content of which should be output in the configuration file
				/// </summary>
				public AdvancedFormattedLine[] Lines;
				public override void Output(FragmentOutputContext ctx)
				{
					if (Lines == null)
						return;
					System.Collections.Generic.Dictionary<string, string> dic = null;
					if(ExtraVariables != null)
					{
						dic = new System.Collections.Generic.Dictionary<string, string>();
						foreach (var item in ExtraVariables)
						{
							// Variables are computed in order, and a null result leaves the name
							// unset.
							var v = item.ComputeValue(ctx);
							if (v != null)
								dic[item.Variable] = v;
						}
					}
					var condDic = dic;
					if (dic != null && ctx.OverrideDictionary != null)
					{
						condDic = new System.Collections.Generic.Dictionary<string, string>(dic);
						foreach (var kv in ctx.OverrideDictionary)
							if (!dic.ContainsKey(kv.Key))
								condDic[kv.Key] = kv.Value;
					}
					foreach (var item in Lines)
						if (item.Condition?.IsTrue(ctx.SystemDictionary, condDic ?? ctx.OverrideDictionary) != false)
							ctx.AppendLine(item.Format, dic);
				}
				public struct AdvancedFormattedLine
				{
					/// <summary>
					/// Condition that should be fulfilled before this line can be output.
					/// </summary>
					public Condition Condition;
					/// <summary>
					/// Format to use for the output line.
					/// </summary>
					public string Format;
				}
			}
		}
	}
}
