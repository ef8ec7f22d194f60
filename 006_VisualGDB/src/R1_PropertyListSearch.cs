/*
 * Maps between JsonNode trees and .NET objects by reflection. ReadValue picks a conversion from
 * the target type: strings, int and uint, int?, bool, double, arrays, string-keyed dictionaries,
 * and finally any class or struct, which is filled through its public fields. It recurses for
 * array elements, dictionary values and fields. Serialize walks an object the other way, writing
 * public properties and then public fields and skipping null values. SerializedNameAttribute gives
 * members alternative JSON names in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using MeldeTia.Tools;

public class SerializedNameAttribute : System.Attribute
{
	public readonly string Name;


	public readonly bool OmitWhenNull;

	public SerializedNameAttribute(string name, bool omitWhenNull = false)
	{
		Name = name;
		OmitWhenNull = omitWhenNull;
	}
}
public class JsonDeserializer
{
	/// <summary>
	/// A JSON string whose text is exactly "null" counts as empty for array and object targets.
	/// </summary>
	private static bool IsJSONEmpty(JsonNode e)
	{
		var str = (e as JsonNode.JsonString);
		if (str != null && (str.Value == "null"))
			return true;

		return false;
	}

	public static T Deserialize<T>(JsonNode root, bool forgiveNulls = false)
	{
		return (T)ReadValue(typeof(T), root, forgiveNulls);
	}

	/// <summary>
	/// With forgiveNulls set, a type mismatch yields null instead of an exception.
	/// </summary>
	private static object HandleException(bool forgiveNulls, string message)
	{
		if (forgiveNulls)
			return null;
		throw new Exception("Expected a JSON" + message);
	}
	/// <summary>
	/// Checks run in the order below, so string, numeric and bool targets are handled before the
	/// general class-or-struct branch. A string target also accepts an integer node and returns its
	/// text.
	/// </summary>
	public static object ReadValue(Type t, JsonNode e, bool forgiveNulls = false)
	{
		if (t == typeof(string))
		{
			if (e is JsonNode.JsonInteger)
				return (e as JsonNode.JsonInteger).Value.ToString();
			if (e is JsonNode.JsonString)
				return (e as JsonNode.JsonString).Value;
			else
				return HandleException(forgiveNulls, "string");
		}

		if (t == typeof(int) || t == typeof(uint))
		{
			JsonNode.JsonInteger n = e as JsonNode.JsonInteger;
			if (n == null)
				return HandleException(forgiveNulls, "integer");

			// Convert.ChangeType throws OverflowException when the value does not fit int or uint.
			return Convert.ChangeType(n.Value, t);
		}

		if (t == typeof(int?))
		{
			JsonNode.JsonInteger n = e as JsonNode.JsonInteger;
			if (n == null)
				return null; //Ignore exception as the method return type is defined as Nullable Int
			return (int)(n.Value);
		}

		if (t == typeof(bool))
		{
			JsonNode.JsonBoolean b = e as JsonNode.JsonBoolean;
			if (b == null)
				return HandleException(forgiveNulls, "bool");
			return b.Value;
		}

		if (t == typeof(double))
		{
			// Integer nodes are accepted for double as well, so 3 and 3.0 both read as 3.0.
			JsonNode.JsonInteger b = e as JsonNode.JsonInteger;
			if (b != null)
				return (double)(b.Value);
			else
			{
				JsonNode.JsonNumber f = e as JsonNode.JsonNumber;
				if (f != null)
					return (double)(f.Value);
				return HandleException(forgiveNulls, "double");
			}
		}

		if (t.IsArray)
		{
			if (IsJSONEmpty(e))
				return null;
			JsonNode.JsonArray l = e as JsonNode.JsonArray;
			if (l == null)
				return HandleException(forgiveNulls, "list");

			Array array = Array.CreateInstance(t.GetElementType(), l.Items.Length);
			for (int i = 0; i < array.Length; ++i)
				array.SetValue(ReadValue(t.GetElementType(), l.Items[i], forgiveNulls), i);

			return array;
		}

		if (t == typeof(Dictionary<string, string>))
		{
			JsonNode.JsonObject o = e as JsonNode.JsonObject;
			if (o == null)
				return HandleException(forgiveNulls, "object");

			// Each value becomes the ToString of its node, not a deserialized value.
			return o.Members.ToOverridingDictionary(k => k.Key, k => k.Value.ToString());
		}

		// Needs a public parameterless constructor and an Add(string, TValue) method, and reads
		// each member value recursively as TValue.
		if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>) && t.GetGenericArguments()[0] == typeof(string))
		{
			Type[] kv = t.GetGenericArguments();

			JsonNode.JsonObject o = e as JsonNode.JsonObject;
			if (o == null)
				return HandleException(forgiveNulls, "object");

			object obj = (t.GetConstructor(Type.EmptyTypes) ?? throw new Exception($"No default constructor for {t}")).Invoke(new object[0]);
			var add = t.GetMethod("Add", kv);
			if (add == null)
				throw new Exception("Failed to get the 'add' method for " + t);
			var addMethod = add;
			foreach (var pair in o.Members)
				addMethod.Invoke(obj, new object[] { pair.Key, ReadValue(kv[1], pair.Value, forgiveNulls) });

			return obj;
		}

		if (t.IsClass || t.IsValueType)
		{
			// Structs are created with Activator; classes are created through their public
			// parameterless constructor.
			var instance = (t.IsValueType) ? Activator.CreateInstance(t) : t.GetConstructor(new Type[] { }).Invoke(new object[0]);
			if (IsJSONEmpty(e))
				return null;
			var o = e as JsonNode.JsonObject;
			if (o == null)
				return HandleException(forgiveNulls, "object");

			// Only public fields are read. A field is matched by its own name first and then by
			// any SerializedName; fields with no matching member keep their constructor values.
			foreach (var field in t.GetFields())
			{
				var jsonObj = o.GetMember(field.Name);
				if (jsonObj == null)
				{
					foreach (var attr in field.GetCustomAttributes(typeof(SerializedNameAttribute), false).OfType<SerializedNameAttribute>())
					{
						jsonObj = o.GetMember(attr.Name ?? "");
						if (jsonObj != null)
							break;
					}
				}
				if (jsonObj != null)
					field.SetValue(instance, ReadValue(field.FieldType, jsonObj, forgiveNulls));
			}

			return instance;
		}
		throw new Exception($"Type {t} not supported by JSON serializer");
	}

	/// <summary>
	/// Null becomes "{}". Ints, bools and doubles are written bare, doubles with round-trip "R"
	/// formatting in the invariant culture so the decimal separator is a dot.
	/// </summary>
	private static void StringifyInternal(object obj, StringBuilder sb)
	{
		if (obj == null)
		{
			sb.Append("{}");
			return;
		}
		var t = obj.GetType();
		if (t == typeof(int) || t == typeof(uint))
		{
			sb.Append(obj.ToString());
			return;
		}

		if (t == typeof(bool))
		{
			sb.Append((bool)obj ? "true" : "false");
			return;
		}

		if (t == typeof(double))
		{
			sb.Append(((double)obj).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
			return;
		}

		if (t == typeof(string))
		{
			sb.Append("\"" + EscapeJSONString((string)obj) + "\"");
			return;
		}

		if (t.IsArray)
		{
			bool first = true;
			sb.Append("[");
			var array = (Array)obj;
			foreach (var item in array)
			{
				if (first)
					first = false;
				else
					sb.Append(",");
				StringifyInternal(item, sb);
			}
			sb.Append("]");

			return;
		}

		if (t.IsClass || t.IsValueType)
		{
			sb.Append("{");
			bool first = true;
			foreach (var prop in t.GetProperties())
			{
				var value = prop.GetValue(obj, new object[0]);
				if (value != null)
				{
					string key = prop.Name;
					var attr = prop.GetCustomAttributes(typeof(SerializedNameAttribute), false).OfType<SerializedNameAttribute>().FirstOrDefault();
					// The attribute's name replaces the member name only when OmitWhenNull is set,
					// and a null Name then drops the member. Example: [SerializedName("id", true)]
					// on Key writes "id":..., while [SerializedName("id")] writes "Key":....
					if (attr != null && attr.OmitWhenNull)
					{
						if (attr.Name == null)
							continue;
						key = attr.Name;
					}
					if (first)
						first = false;
					else
						sb.Append(",");
					sb.Append("\"" + EscapeJSONString(key) + "\":");
					StringifyInternal(value, sb);
				}
			}
			foreach (var field in t.GetFields())
			{
				var value = field.GetValue(obj);
				if (value != null)
				{
					string key = field.Name;
					var attr = field.GetCustomAttributes(typeof(SerializedNameAttribute), false).OfType<SerializedNameAttribute>().FirstOrDefault();
					if (attr != null && attr.OmitWhenNull)
					{
						if (attr.Name == null)
							continue;
						key = attr.Name;
					}
					if (first)
						first = false;
					else
						sb.Append(",");
					sb.Append("\"" + EscapeJSONString(key) + "\":");
					StringifyInternal(value, sb);
				}
			}
			sb.Append("}");
			return;
		}
		throw new Exception("Unsupported object type for JSON serialization");
	}

	/// <summary>
	/// Only the six listed characters get escape sequences; a single quote and every other
	/// character are copied unchanged.
	/// </summary>
	private static string EscapeJSONString(string s)
	{
		var sb = new StringBuilder();
		foreach (var ch in s)
		{
			switch (ch)
			{
				case '\r':
					sb.Append("\\r");
					continue;
				case '\n':
					sb.Append("\\n");
					continue;
				case '\t':
					sb.Append("\\t");
					continue;
				case '\b':
					sb.Append("\\b");
					continue;
				case '\\':
					sb.Append("\\\\");
					continue;
				case '"':
					sb.Append("\\\"");
					continue;
				case '\'':
					sb.Append("'");
					continue;
				default:
					sb.Append(ch);
					continue;
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// Example: an object with public int field A = 1 and string field B = null serializes as
	/// {"A":1}.
	/// </summary>
	public static string Serialize(object obj)
	{
		StringBuilder sb = new StringBuilder();
		StringifyInternal(obj, sb);
		return sb.ToString();
	}
}
