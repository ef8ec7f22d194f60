/*
 * Keeps a GNU linker script's generated external-memory entries in sync with a list of memory
 * definitions. The constructor reads every line and finds two marker-delimited regions: one inside
 * the MEMORY block and one holding output sections. If the markers are missing, it inserts blank
 * placeholder lines instead. WriteExtraMemories rebuilds both regions in the in-memory line list
 * and keeps their line indexes consistent. Save must be called afterwards to write the lines back,
 * including any placeholders the constructor inserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Backend.Subsystems.Project;
using MeldeTia.Tools;

internal class LinkerScriptMemoryEditor
{
	private const string BeginMemoriesMarker = "/* --- begin generated external memories -- */";
	private const string EndMemoriesMarker = "/* --- end generated external memories -- */";
	private const string BeginSectionsMarker = "/* --- begin generated external memory sections -- */";
	private const string EndSectionsMarker = "/* --- end generated external memory sections -- */";

	/// <summary>
	/// Line indexes of the generated MEMORY entries, set from the marker lines or from an inserted
	/// placeholder.
	/// </summary>
	private ScriptBlock MemoriesBlock;
	private ScriptBlock SectionsBlock;
	/// <summary>
	/// Working copy of the script; every edit happens here until Save rewrites the whole file.
	/// </summary>
	private List<string> Lines;
	private string FilePath;

	public LinkerScriptMemoryEditor(string filePath)
	{
		Lines = new List<string>(File.ReadAllLines(filePath));
		FilePath = filePath;
		// Markers are compared after trimming, so indentation around them does not matter. If a
		// marker appears twice, the last occurrence wins.
		for (int i = 0; i < Lines.Count; i++)
		{
			string line = Lines[i].Trim();
			if (line == BeginMemoriesMarker)
				MemoriesBlock.Start = i;
			else if (line == EndMemoriesMarker)
				MemoriesBlock.End = i;
			else if (line == BeginSectionsMarker)
				SectionsBlock.Start = i;
			else if (line == EndSectionsMarker)
				SectionsBlock.End = i;
		}

		// Without markers, a blank line is inserted just before the first "}" that follows a line
		// reading MEMORY (case-insensitive). That blank line becomes a one-line block with Start
		// == End.
		if (!MemoriesBlock.IsValid)
		{
			bool insideMemory = false;
			for (int i = 0; i < Lines.Count; i++)
			{
				if (Lines[i].Trim().ToUpper() == "MEMORY")
					insideMemory = true;
				else if (insideMemory && Lines[i].Trim() == "}")
				{
					Lines.Insert(i, "");
					MemoriesBlock.Start = MemoriesBlock.End = i;
					break;
				}
			}

			if (!MemoriesBlock.IsValid)
				throw new Exception("Cannot find the external memory list block inside the linker script");
		}

		// The sections placeholder goes before a PROVIDE(end = .); line if one exists. Otherwise
		// it goes before the last "}" in the file, but only if that brace lies after the memories
		// block.
		if (!SectionsBlock.IsValid)
		{
			int lastClosingBrace = -1;
			for (int i = 0; i < Lines.Count; i++)
			{
				if (Lines[i].Trim().ToUpper() == "PROVIDE(END = .);")
				{
					Lines.Insert(i, "");
					Lines.Insert(i, "");
					// Two blank lines are inserted at i; the first becomes the block and the second
					// keeps a blank line before PROVIDE.
					SectionsBlock.Start = SectionsBlock.End = i;
					break;
				}
				if (Lines[i].Trim() == "}")
					lastClosingBrace = i;
			}

			// lastClosingBrace is the last trimmed "}" line seen. The loop reaches the end of the
			// file only when no PROVIDE line was found.
			if (!SectionsBlock.IsValid && lastClosingBrace > 0 && lastClosingBrace > MemoriesBlock.End)
			{
				Lines.Insert(lastClosingBrace, "");
				SectionsBlock.Start = SectionsBlock.End = lastClosingBrace;
			}

			if (!SectionsBlock.IsValid)
				throw new Exception("Cannot find the external memory section list block inside the linker script");
		}
	}

	/// <summary>
	/// Builds the complete replacement text for both regions, markers included. The memories
	/// sequence is enumerated twice, once for MEMORY entries and once for sections.
	/// </summary>
	public void WriteExtraMemories(IEnumerable<ExtraMemoryDefinition> memories)
	{
		List<string> memoryLines = new List<string>();
		memoryLines.Add("\t" + BeginMemoriesMarker);
		foreach (ExtraMemoryDefinition memory in memories)
			memoryLines.Add(string.Format("\t{0} ({1}) : ORIGIN = 0x{2:x8}, LENGTH = {3}", memory.Name, memory.Type == ExtraMemoryType.FLASH ? "RX" : "RWX", memory.Address, SizeFormatter.FormatSize((long)memory.Size, false).Replace(" ", "")));
		memoryLines.Add("\t" + EndMemoriesMarker);

		List<string> sectionLines = new List<string>();
		sectionLines.Add("\t" + BeginSectionsMarker);
		foreach (ExtraMemoryDefinition memory in memories)
		{
			// For RAM memories, .text and .data are placed in that memory but loaded from FLASH
			// unless NoAutoLoad is set. BSS is always NOLOAD and is never loaded from flash.
			if (memory.ContainsText)
				AppendSection(sectionLines, memory, ".text", memory.Type == ExtraMemoryType.RAM, memory.NoAutoLoad);
			if (memory.ContainsData)
				AppendSection(sectionLines, memory, ".data", memory.Type == ExtraMemoryType.RAM, memory.NoAutoLoad);
			if (memory.ContainsBSS)
				AppendSection(sectionLines, memory, ".bss", false, true);
		}
		sectionLines.Add("\t" + EndSectionsMarker);

		// The memories block is replaced first; if it lies before the sections block, the sections
		// indexes move by the change in line count. Example: memories at 10–12 (3 lines) replaced
		// by 5 lines gives End 14, and sections at 40–41 shift to 42–43.
		ReplaceBlock(ref MemoriesBlock, memoryLines, ref SectionsBlock);
		ReplaceBlock(ref SectionsBlock, sectionLines, ref MemoriesBlock);
	}

	/// <summary>
	/// Replaces the lines from Start to End inclusive with newLines. The other block is passed by
	/// ref because ScriptBlock is a struct, so only a ref lets its indexes be updated when it lies
	/// after this one.
	/// </summary>
	private void ReplaceBlock(ref ScriptBlock block, List<string> newLines, ref ScriptBlock otherBlock)
	{
		int oldCount = block.End - block.Start + 1;
		Lines.RemoveRange(block.Start, oldCount);
		Lines.InsertRange(block.Start, newLines);
		block.End = block.Start + newLines.Count - 1;
		if (otherBlock.Start > block.Start)
		{
			otherBlock.Start += newLines.Count - oldCount;
			otherBlock.End += newLines.Count - oldCount;
		}
	}

	/// <summary>
	/// Emits one output section with 4-byte aligned start and end symbols. Leading dots are trimmed
	/// for symbol names, so a section ".abc" yields _sabc, _eabc, __abc_start and __abc_end. When
	/// loadFromFlash is set, the section also gets _siabc from LOADADDR.
	/// </summary>
	private void AppendSection(List<string> lines, ExtraMemoryDefinition memory, string suffix, bool loadFromFlash, bool noLoad)
	{
		string sectionName = memory.MakeSectionName(suffix);
		string symbolName = sectionName.TrimStart('.');
		lines.Add(string.Format("\t{0} {1}:", sectionName, noLoad ? "(NOLOAD) " : ""));
		lines.Add("\t{");
		lines.Add("\t\t. = ALIGN(4);");
		lines.Add(string.Format("\t\t_s{0} = .;", symbolName));
		lines.Add("");
		lines.Add(string.Format("\t\tPROVIDE(__{0}_start = _s{0});", symbolName));
		// KEEP stops the linker's garbage collection from discarding unreferenced input sections.
		if (memory.PreserveUnusedSymbols)
		{
			lines.Add(string.Format("\t\tKEEP(*({0}))", sectionName));
			lines.Add(string.Format("\t\tKEEP(*({0}*))", sectionName));
		}
		else
		{
			lines.Add(string.Format("\t\t*({0})", sectionName));
			lines.Add(string.Format("\t\t*({0}*)", sectionName));
		}
		lines.Add("\t\t. = ALIGN(4);");
		lines.Add(string.Format("\t\t_e{0} = .;", symbolName));
		lines.Add("");
		lines.Add(string.Format("\t\tPROVIDE(__{0}_end = _e{0});", symbolName));
		if (loadFromFlash)
		{
			lines.Add("\t} > " + memory.Name + " AT >FLASH");
			lines.Add(string.Format("\t_si{0} = LOADADDR({1});", symbolName, sectionName));
		}
		else
			lines.Add("\t} > " + memory.Name);
		lines.Add("");
	}

	public void Save()
	{
		File.WriteAllLines(FilePath, Lines.ToArray());
	}

	/// <summary>
	/// A default struct has Start and End at 0, which IsValid treats as not found. A block
	/// beginning on the file's first line therefore also counts as invalid.
	/// </summary>
	private struct ScriptBlock
	{
		public int Start;
		public int End;

		public bool IsValid => Start != 0 && End != 0;
	}
}
