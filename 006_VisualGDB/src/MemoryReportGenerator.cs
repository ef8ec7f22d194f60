/*
 * Builds a memory utilization report for an ELF file. Sections are read and tagged as RAM, FLASH
 * or Unknown by comparing their addresses with the MCU's ranges; when those ranges are absent, the
 * embedded section names from settings are used instead. Regions come from the known memories.
 * When none are given, FLASH and RAM regions are guessed from the span of the sections and the
 * report is flagged as guessed. Each section with contents is then attached to the region holding
 * its run address and, if different, its load address.
 */
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class MemoryReportGenerator
{
	public static List<ObjectFile.LoadedSection> ClassifySections(ObjectFile parser, LoadedBSP.LoadedMCU mcu = null)
	{
		// A missing MCU description, or a base equal to uint.MaxValue, means the MCU ranges cannot
		// be used, so classification falls back to the configured section names.
		if (mcu?.ExpandedMCU == null || mcu.ExpandedMCU.FLASHBase == uint.MaxValue || mcu.ExpandedMCU.RAMBase == uint.MaxValue)
			return parser.LoadEmbeddedSectionsWithCleanup(HostHelpers.AppServices.AppSettings.Embedded.MemoryExplorer.MainCodeSectionName, HostHelpers.AppServices.AppSettings.Embedded.MemoryExplorer.MainInitializedDataSectionName, HostHelpers.AppServices.AppSettings.Embedded.MemoryExplorer.MainZeroDataSectionName);
		List<ObjectFile.LoadedSection> List = new List<ObjectFile.LoadedSection>();
		foreach (var sect in parser.Sections)
			if (sect.HasFileLocation)
			{
				ObjectFile.LoadedSection.SectionKind Cut;
				// The RAM end is summed in ulong so that base plus size cannot wrap around 32
				// bits.
				if (sect.Address >= mcu.ExpandedMCU.RAMBase && sect.Address < (ulong)mcu.ExpandedMCU.RAMBase + (ulong)mcu.ExpandedMCU.RAMSize)
					Cut = ObjectFile.LoadedSection.SectionKind.RAM;
				else if (sect.Address >= mcu.ExpandedMCU.FLASHBase && sect.Address < mcu.ExpandedMCU.FLASHBase + (uint)mcu.ExpandedMCU.FLASHSize)
					Cut = ObjectFile.LoadedSection.SectionKind.FLASH;
				else
					Cut = ObjectFile.LoadedSection.SectionKind.Unknown;

				List.Add(new ObjectFile.LoadedSection(sect, Cut));
			}
		return List;
	}

	public static MemoryUtilizationReport GenerateMemoryReport(string ELFFile, LoadedBSP.LoadedMCU MCU, MCUMemory[] KnownMemories)
	{
		if (!File.Exists(ELFFile))
			throw new IOException(ELFFile + " does not exist!");

		List<ObjectFile.LoadedSection> RawSections;
		using (var parser = new ObjectFile(ELFFile, null, null))
			RawSections = ClassifySections(parser, MCU);
		var Builder = new MemoryReportBuilder();
		foreach (var m in KnownMemories.EnsureNotNull())
			Builder.AddMemory(m);
		if (Builder.IsEmpty)
		{
			SectionRange RAM = new SectionRange(), FLASH = new SectionRange();
			foreach (var s in RawSections)
				switch (s.Location)
				{
					case ObjectFile.LoadedSection.SectionKind.FLASH:
						FLASH.Extend(s);
						break;
					case ObjectFile.LoadedSection.SectionKind.RAM:
						RAM.Extend(s);
						// The load addresses of RAM sections also widen the guessed FLASH span, so
						// initialized data stored in flash is covered; sections without a load
						// address are skipped by Extend.
						FLASH.Extend(s, true);
						break;
					default:
						continue;
				}

			if (MCU?.ExpandedMCU != null)
			{
				// SetLength keeps the guessed start and replaces only the end, so a nonzero MCU
				// size overrides the span derived from the sections.
				if (MCU.ExpandedMCU.FLASHSize != 0)
					FLASH.SetLength(MCU.ExpandedMCU.FLASHSize);
				if (MCU.ExpandedMCU.RAMSize != 0)
					RAM.SetLength(MCU.ExpandedMCU.RAMSize);
			}

			Builder.AddRegion("FLASH", FLASH.Start, FLASH.Size);
			Builder.AddRegion("RAM", RAM.Start, RAM.Size);
			Builder.ContainsGuessedMemoryAddresses = true;
		}

		foreach (var s in RawSections)
		{
			// Sections without contents are left out of every region.
			if (s.Contents == null)
				continue;
			var mem = Builder.FindUsage(s.Address);
			if (mem != null)
				mem.Memory.AttachSection(s, false);
			// A section whose load address differs from its run address is counted twice: once at
			// its run address and once, flagged true, in the region holding its load address.
			if (s.LoadAddress.HasValue && s.LoadAddress.Value != s.Address)
			{
				mem = Builder.FindUsage(s.LoadAddress.Value);
				if (mem == null)
					continue;
				mem.Memory.AttachSection(s, true);
			}
		}

		return Builder.Build();
	}

	class MemoryUsage
	{
		public MemoryUtilizationReport.MemoryUtilization Memory;
		public MemoryUsage(MemoryUtilizationReport.MemoryUtilization Memory)
		{
			this.Memory = Memory;
		}

		public bool ContainsAddress(ulong addr)
		{
			// The range is half-open: with base 0x08000000 and total 0x10000, 0x0800FFFF is inside
			// and 0x08010000 is not.
			return addr >= Memory.Extension.BaseAddress && addr < Memory.Extension.BaseAddress + Memory.Total;
		}
	}

	struct SectionRange
	{
		public ulong Start, End;
		public ulong Size => End - Start;

		public void Extend(ObjectFile.LoadedSection sect, bool useLoadAddress = false)
		{
			ulong? addr;
			if (useLoadAddress)
			{
				addr = sect.LoadAddress;
				if(!addr.HasValue)
					return;
			}
			else
				addr = sect.Address;

			var start = addr.Value;
			var end = start + sect.Length;

			// Start equal to End counts as an empty range, so the first section replaces the
			// default 0..0 instead of stretching it down to zero.
			if (this.Start == this.End)
			{
				this.End = end;
				this.Start = start;
			}
			else
			{
				this.Start = Math.Min(this.Start, start);
				this.End = Math.Max(this.End, end);
			}
		}

		public void SetLength(ulong size)
		{
			End = Start + size;
		}
	}

	class MemoryReportBuilder
	{
		public bool ContainsGuessedMemoryAddresses;
		List<MemoryUsage> Memories = new List<MemoryUsage>();


		public void AddMemory(MCUMemory m)
		{
			AddRegion(m.Name, m.Address, m.Size);
		}

		public void AddRegion(string Name, ulong BaseAddress, ulong Size)
		{
			var r = new MemoryUtilizationReport.MemoryUtilization
			{
				MemoryName = Name,
				Total = Size,
				Extension = new MemoryUtilizationReport.MemoryUtilization.ExtensionRecord
				{
					BaseAddress = BaseAddress
				}
			};
			Memories.Add(new MemoryUsage(r));
		}

		public bool IsEmpty => Memories.Count == 0;

		public MemoryUtilizationReport Build()
		{
			return new MemoryUtilizationReport
			{
				ContainsGuessedMemoryAddresses = ContainsGuessedMemoryAddresses,
				Memories = Memories.Select(m => m.Memory).ToArray()
			};
		}

		MemoryUsage UnknownMemories;
		public MemoryUsage FindUsage(ulong Address)
		{
			// Regions are searched in the order they were added, so where two regions overlap, the
			// earlier one wins.
			var ret = Memories.FirstOrDefault(m => m.ContainsAddress(Address));
			if (ret == null)
			{
				// The Unknown memory is created only once, on the first unmatched address, and is
				// reused for every later miss.
				if (UnknownMemories == null)
					Memories.Add(UnknownMemories = new MemoryUsage(new MemoryUtilizationReport.MemoryUtilization
					{
						MemoryName = "Unknown"
					}));
				ret = UnknownMemories;
			}
			return ret;
		}
	}
}
