/*
 * Builds a tree that describes settings and saves it as XML through XmlTools.SaveObject.
 * DumpSettingsSchema creates a Root group and adds one group for each settings object.
 * GroupFromObject walks the object's public instance fields by reflection: int, string, bool and
 * enum fields become SettingNode entries with their current values as defaults, and struct fields
 * from the allowed assemblies are recursed into as nested groups. Names and descriptions come from
 * a SettingAnnotationAttribute, falling back to a friendly form of the field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BSPEngine;
using MeldeTia.Tools;

namespace VisualGDB.Builder
{
	public class SettingsDumper
	{
		public class GroupNode
		{
			public string ID;
			public string Name;
			public List<GroupNode> NestedGroups = new List<GroupNode>();
			public List<SettingNode> Settings = new List<SettingNode>();

			public override string ToString()
			{
				return ID;
			}
		}

		public class SettingNode
		{
			public string ID;
			public string Name;
			public string Type;
			public string DefaultValue;
			public string Description;

			public override string ToString()
			{
				return ID;
			}
		}

		public struct Annotation
		{
			public string Name;
			public string Description;
			public static Annotation FromField(FieldInfo fld)
			{
				// The attribute is matched by type name alone and read through its public Name and
				// Description fields. A field without it yields an Annotation whose Name and
				// Description are null.
				var ann = fld.GetCustomAttributes(false).OfType<Attribute>().FirstOrDefault(a => a.GetType().Name == "SettingAnnotationAttribute");
				if(ann == null)
					return new Annotation();
				else
					return new Annotation
					{
						Name = ann.GetType().GetField("Name").GetValue(ann) as string,
						Description = ann.GetType().GetField("Description").GetValue(ann) as string,
					};
			}
		}

		private static GroupNode GroupFromObject(object obj, string id, string name, Assembly baseAssembly)
		{
			var t = obj.GetType();

			// Optional static PageName and CategoryName fields set the display name: category
			// "Debug" with page "General" gives "Debug->General". The name argument is used only
			// when PageName is missing and CategoryName is empty or missing.
			string pageName = t.GetField("PageName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;
			string categoryName = t.GetField("CategoryName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;

			if (categoryName != null && categoryName != "")
				pageName = categoryName + "->" + pageName;

			var grp = new GroupNode { ID = id, Name = pageName ?? name };

			foreach (var fld in t.GetFields())
				if (!fld.IsStatic)
				{
					// Fields fall into three cases: supported scalars become settings, allowed
					// structs recurse, and any other type except AndroidSettingsChecker throws
					// NotImplementedException. A new field type therefore breaks the dump until it
					// is handled here. DefaultValue is read from obj, and a null value gives a
					// null DefaultValue.
					if (fld.FieldType == typeof(int) || fld.FieldType == typeof(string) || fld.FieldType == typeof(bool) || fld.FieldType.IsEnum)
					{
						var ann = Annotation.FromField(fld);
						grp.Settings.Add(new SettingNode { ID = fld.Name, DefaultValue = fld.GetValue(obj)?.ToString(), Name = ann.Name ?? SizeFormatter.MakeFriendlyName(fld.Name), Type = FormatType(fld.FieldType), Description = ann.Description });
					}
					else if (fld.FieldType.IsValueType && (fld.FieldType.Assembly == baseAssembly || fld.FieldType.Assembly == typeof(CppEngine.Statements.StatementFormattingSettings).Assembly) && !fld.FieldType.IsEnum)
					{
						// Only non-enum structs from baseAssembly or the CppEngine statements
						// assembly reach this branch. CodeCompletionPreferences is skipped, so its
						// annotation is read but never used.
						var ann = Annotation.FromField(fld);
						if (fld.FieldType.Name != "CodeCompletionPreferences")
						{
							var child = GroupFromObject(fld.GetValue(obj), fld.Name, ann.Name ?? fld.Name, baseAssembly);
							grp.NestedGroups.Add(child);
						}
					}
					else if (fld.FieldType != typeof(VisualGDBSettings.AndroidSettingsChecker))
						throw new NotImplementedException();
				}

			// Both lists are sorted by lower-cased display name, so the output order does not
			// follow declaration order.
			grp.NestedGroups.Sort((a, b) => (a.Name.ToLower().CompareTo(b.Name.ToLower())));
			grp.Settings.Sort((a, b) => (a.Name.ToLower().CompareTo(b.Name.ToLower())));
			return grp;
		}

		/// <summary>
		/// Covers exactly the four kinds accepted in GroupFromObject; any other type throws.
		/// </summary>
		private static string FormatType(Type fieldType)
		{
			if (fieldType == typeof(int))
				return "Integer";
			if (fieldType == typeof(string))
				return "String";
			if (fieldType == typeof(bool))
				return "Yes/No";
			if (fieldType.IsEnum)
				return "Choice";
			throw new NotImplementedException();
		}

		public static void DumpSettingsSchema(string outputFile)
		{
			var grp = new GroupNode { ID = "Root", Name = "Tools->Options" };

			// Both objects are reflected against VisualGDBSettings' assembly. Nested structs of
			// the language-service settings recurse only if they are declared there or in the
			// CppEngine assembly.
			grp.NestedGroups.Add(GroupFromObject(new VisualGDBSettings(false), "VisualKernel", "VisualKernel", typeof(VisualGDBSettings).Assembly));
			grp.NestedGroups.Add(GroupFromObject(new CppLanguageService.CppLanguageServiceSettings(), "ClangSense", "Text Editor->C/C++(VisualKernel)", typeof(VisualGDBSettings).Assembly));
			BSPEngine.XmlTools.SaveObject(grp, outputFile);
		}

		public struct SettingsDescription
		{
			public string Assembly;
			public string Class;
			public string RootPath;

			public string ID;
		}
	}
}
