using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// The views a trace session offers for recorded values: for a scalar of a given size, the
	/// view of its own type first and then the other ways to read the same bytes (signed,
	/// unsigned, hex, floating point); for a character pointer or array, the string view (StringView).
	/// One instance serves a session, so equal views are the same objects and a choice made for
	/// one item matches the views of the others.
	/// </summary>
	public class ValueProvider
	{
		readonly Dictionary<KeyValuePair<int, ScalarVariableType>, ITraceableDataItemView[]> _ScalarViews = new Dictionary<KeyValuePair<int, ScalarVariableType>, ITraceableDataItemView[]>();
		readonly Dictionary<ScalarVariableType, ScalarView> _ViewsByType = new Dictionary<ScalarVariableType, ScalarView>();

		public ValueProvider()
		{
			StringView = new StringValueView();
		}

		/// <summary>Shows the recorded bytes as text, up to the first zero byte.</summary>
		public StringValueView StringView { get; }

		/// <summary>
		/// The views for a scalar of the given size in bytes. The view of the scalar's own type
		/// comes first; a size with no scalar type of its own gives the hex view only.
		/// </summary>
		public ITraceableDataItemView[] GetScalarViews(int size, ScalarVariableType type)
		{
			var key = new KeyValuePair<int, ScalarVariableType>(size, type);
			lock (_ScalarViews)
			{
				if (_ScalarViews.TryGetValue(key, out var views))
					return views;

				var types = GetTypesOfSize(size);
				if (types.Length == 0)
					views = new ITraceableDataItemView[] { new HexBytesView(size) };
				else
				{
					var primary = types.Contains(type) ? type : types[0];
					var all = new[] { primary }.Concat(types.Where(t => t != primary)).Select(GetView).ToArray();
					foreach (var view in all)
						view.InterchangeableViews = all.Where(v => v != view).ToArray<ITracedDataValueView>();
					views = all.ToArray<ITraceableDataItemView>();
				}
				_ScalarViews[key] = views;
				return views;
			}
		}

		ScalarView GetView(ScalarVariableType type)
		{
			if (!_ViewsByType.TryGetValue(type, out var view))
				_ViewsByType[type] = view = new ScalarView(type);
			return view;
		}

		static ScalarVariableType[] GetTypesOfSize(int size)
		{
			switch (size)
			{
				case 1: return new[] { ScalarVariableType.UInt8, ScalarVariableType.SInt8, ScalarVariableType.HexInt8 };
				case 2: return new[] { ScalarVariableType.UInt16, ScalarVariableType.SInt16, ScalarVariableType.HexInt16 };
				case 4: return new[] { ScalarVariableType.UInt32, ScalarVariableType.SInt32, ScalarVariableType.HexInt32, ScalarVariableType.Float32 };
				case 8: return new[] { ScalarVariableType.UInt64, ScalarVariableType.SInt64, ScalarVariableType.HexInt64, ScalarVariableType.Float64 };
				default: return new ScalarVariableType[0];
			}
		}

		/// <summary>
		/// Reads a little-endian integer of up to 8 bytes; missing bytes count as zero.
		/// </summary>
		static ulong ReadUnsigned(byte[] bytes, int size)
		{
			ulong value = 0;
			for (int i = Math.Min(size, bytes.Length) - 1; i >= 0; i--)
				value = (value << 8) | bytes[i];
			return value;
		}

		class ScalarView : IScalarTracedDataValueView
		{
			readonly ScalarVariableType _Type;

			public ScalarView(ScalarVariableType type)
			{
				_Type = type;
			}

			public string ID => "scalar." + _Type.ToString().ToLowerInvariant();

			public string UserFriendlyName
			{
				get
				{
					switch (_Type)
					{
						case ScalarVariableType.SInt8:
						case ScalarVariableType.SInt16:
						case ScalarVariableType.SInt32:
						case ScalarVariableType.SInt64:
							return "Signed decimal";
						case ScalarVariableType.HexInt8:
						case ScalarVariableType.HexInt16:
						case ScalarVariableType.HexInt32:
						case ScalarVariableType.HexInt64:
							return "Hexadecimal";
						case ScalarVariableType.Float32:
						case ScalarVariableType.Float64:
							return "Floating point";
						default:
							return "Unsigned decimal";
					}
				}
			}

			public ITracedDataValueView[] InterchangeableViews { get; set; } = new ITracedDataValueView[0];

			/// <summary>The bytes one value takes; 8 for the types with no fixed size.</summary>
			int Size => ScalarVariableTypeConverter.Instance.GetTypeSizeInBytes(_Type) is int size && size > 0 ? size : 8;

			public double ToNumber(TraceData data)
			{
				if (!data.IsChecked)
					return double.NaN;
				ulong raw = ReadUnsigned(data.Bytes, Size);
				switch (_Type)
				{
					case ScalarVariableType.SInt8: return (sbyte)raw;
					case ScalarVariableType.SInt16: return (short)raw;
					case ScalarVariableType.SInt32: return (int)raw;
					case ScalarVariableType.SInt64: return (long)raw;
					case ScalarVariableType.Float32: return BitConverter.ToSingle(BitConverter.GetBytes((uint)raw), 0);
					case ScalarVariableType.Float64: return BitConverter.Int64BitsToDouble((long)raw);
					default: return raw;
				}
			}

			public string FormatValue(TraceData data)
			{
				if (!data.IsChecked)
					return "";
				ulong raw = ReadUnsigned(data.Bytes, Size);
				switch (_Type)
				{
					case ScalarVariableType.HexInt8:
					case ScalarVariableType.HexInt16:
					case ScalarVariableType.HexInt32:
					case ScalarVariableType.HexInt64:
						return "0x" + raw.ToString("x" + (Size * 2), CultureInfo.InvariantCulture);
					case ScalarVariableType.Float32:
					case ScalarVariableType.Float64:
						return ToNumber(data).ToString("G", CultureInfo.InvariantCulture);
					case ScalarVariableType.SInt8:
					case ScalarVariableType.SInt16:
					case ScalarVariableType.SInt32:
					case ScalarVariableType.SInt64:
						return ((long)ToNumber(data)).ToString(CultureInfo.InvariantCulture);
					default:
						return raw.ToString(CultureInfo.InvariantCulture);
				}
			}

			public override string ToString() => UserFriendlyName;
		}

		/// <summary>Shows a value of a size no scalar type has as its bytes in hex.</summary>
		class HexBytesView : ITracedDataValueView
		{
			readonly int _Size;

			public HexBytesView(int size)
			{
				_Size = size;
			}

			public string ID => "bytes.hex";

			public string UserFriendlyName => "Raw bytes";

			public ITracedDataValueView[] InterchangeableViews => new ITracedDataValueView[0];

			public string FormatValue(TraceData data)
			{
				if (!data.IsChecked)
					return "";
				return string.Join(" ", data.Bytes.Take(_Size > 0 ? _Size : data.Bytes.Length).Select(b => b.ToString("x2")));
			}

			public override string ToString() => UserFriendlyName;
		}

		/// <summary>The string view: the recorded bytes as text (see StringView).</summary>
		public class StringValueView : ITracedDataValueView
		{
			public string ID => "string";

			public string UserFriendlyName => "String";

			public ITracedDataValueView[] InterchangeableViews => new ITracedDataValueView[0];

			/// <summary>
			/// The bytes up to the first zero byte, as quoted text; bytes outside printable ASCII
			/// are shown as escapes.
			/// </summary>
			public string FormatValue(TraceData data)
			{
				if (!data.IsChecked)
					return "";
				var text = new StringBuilder("\"");
				foreach (var b in data.Bytes)
				{
					if (b == 0)
						break;
					if (b == '"' || b == '\\')
						text.Append('\\').Append((char)b);
					else if (b >= 0x20 && b < 0x7f)
						text.Append((char)b);
					else
						text.Append("\\x").Append(b.ToString("x2"));
				}
				return text.Append('"').ToString();
			}

			public override string ToString() => UserFriendlyName;
		}
	}
}
