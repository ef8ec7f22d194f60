using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal partial class DirectoryMatcher
{
	// The value kinds of the data object format that ObjectDeserializer reads.
	const byte KindInteger = 1, KindString = 2, KindSymbolWithIndex = 4, KindArray = 5, KindStruct = 6;

	/// <summary>
	/// The data objects of the entities with the given qualified names, as the file is parsed: for
	/// each one found, a struct (its group is its kind) with its qualified name ("$FQN"), kind,
	/// definition place and members (the entities it holds, one level down). Names that name no
	/// entity of the file are left out. Serialized in the format that ObjectDeserializer reads.
	/// </summary>
	public byte[] GetDataObjects(DocumentHandle document, string path, string[] names)
	{
		var unit = UnitOf(document, path);
		try
		{
			var declarations = unit.Entries.Where(e => e.Declaration && !string.IsNullOrEmpty(e.QualifiedName)).ToList();
			var files = new List<string>();
			var body = new MemoryStream();
			var found = new List<KeyValuePair<string, IndexEntry>>();
			foreach (var name in (names ?? new string[0]).Where(n => n != null).Distinct())
			{
				var matches = declarations.Where(e => e.QualifiedName == name).ToList();
				if (matches.Count == 0)
					continue;
				// The definition is the place the object describes; a declaration does when there is none.
				found.Add(new KeyValuePair<string, IndexEntry>(name, matches.FirstOrDefault(e => e.Definition).Usr != null ? matches.First(e => e.Definition) : matches[0]));
			}
			WriteInt(body, found.Count);
			foreach (var kv in found)
			{
				WriteString(body, kv.Key);
				WriteEntity(body, kv.Value, declarations, files, 1);
			}

			var result = new MemoryStream();
			WriteInt(result, files.Count);
			for (int i = 0; i < files.Count; i++)
			{
				WriteInt(result, i);
				WriteString(result, files[i]);
			}
			body.WriteTo(result);
			return result.ToArray();
		}
		finally
		{
			unit.Release();
		}
	}

	static void WriteEntity(MemoryStream s, IndexEntry entity, List<IndexEntry> declarations, List<string> files, int depth)
	{
		s.WriteByte(KindStruct);
		WriteInt(s, 1);
		WriteString(s, entity.Kind.ToString());

		var members = depth > 0
			? declarations.Where(e => e.Owner == entity.QualifiedName).GroupBy(e => e.Usr).Select(g => g.FirstOrDefault(e => e.Definition).Usr != null ? g.First(e => e.Definition) : g.First()).ToList()
			: new List<IndexEntry>();

		WriteInt(s, members.Count > 0 || depth > 0 ? 5 : 4);
		WriteString(s, "$FQN");
		s.WriteByte(KindString);
		WriteString(s, entity.QualifiedName);
		WriteString(s, "DisplayName");
		s.WriteByte(KindString);
		WriteString(s, entity.DisplayName ?? entity.QualifiedName);
		WriteString(s, "Kind");
		s.WriteByte(KindInteger);
		WriteInt(s, (int)entity.Kind);
		WriteString(s, "Location");
		s.WriteByte(KindSymbolWithIndex);
		int file = files.IndexOf(entity.File);
		if (file < 0)
		{
			file = files.Count;
			files.Add(entity.File);
		}
		WriteInt(s, file);
		ColumnOf(entity.File, entity.Offset, out int line, out int column);
		WriteInt(s, line + 1);
		WriteInt(s, column + 1);
		if (members.Count > 0 || depth > 0)
		{
			WriteString(s, "Members");
			s.WriteByte(KindArray);
			WriteInt(s, members.Count);
			foreach (var member in members)
			{
				WriteString(s, member.Name ?? "");
				WriteEntity(s, member, declarations, files, depth - 1);
			}
		}
	}

	/// <summary>The 0-based line and column (in bytes) of an offset of a file; 0, 0 when it cannot be read.</summary>
	static void ColumnOf(string file, int offset, out int line, out int column)
	{
		line = column = 0;
		try
		{
			byte[] bytes = File.ReadAllBytes(file);
			for (int i = 0; i < Math.Min(offset, bytes.Length); i++)
			{
				if (bytes[i] == '\n')
				{
					line++;
					column = 0;
				}
				else
					column++;
			}
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	static void WriteInt(MemoryStream s, int value)
	{
		var bytes = BitConverter.GetBytes(value);
		s.Write(bytes, 0, bytes.Length);
	}

	static void WriteString(MemoryStream s, string value)
	{
		var bytes = Encoding.UTF8.GetBytes(value ?? "");
		WriteInt(s, bytes.Length);
		s.Write(bytes, 0, bytes.Length);
	}
}
