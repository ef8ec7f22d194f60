/*
 * Lists loaded Linux kernel modules and their section load addresses by having the debug session
 * evaluate C expressions over the kernel's own structures. GetDependencies walks the circular list
 * that starts at the modules symbol, turns each link into a struct module address, then reads the
 * name, base and size of each module. TryResolve later reads one module's section table on demand.
 * Field names that differ between kernel layouts are probed in order and the first variant that
 * works is remembered: in a static index for base and size, and per instance for section names.
 * Sources supplies three hooks that read a mod variable when the debugger stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GDBController;
using MeldeTia.Tools;

internal class GDBModuleQueryHandler : IDependencyResolver
{
	/// <summary>
	/// Index of the field-path variant that last worked in GetField. It starts at 0 and is static,
	/// so every handler instance and both the base and the size lookups share one choice.
	/// </summary>
	static int _ModuleBaseFallbackInd;

	private List<KernelModuleInfo> PopulateModuleList(IBuildTask task, IDebugSession session)
	{
		List<KernelModuleInfo> lres = new List<KernelModuleInfo>();


		// Taking the address of list inside a struct module placed at address 0 yields that
		// member's byte offset, which is needed to turn list links back into module pointers.
		if (!GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("(void *)(&((struct module *)0)->list)", -1, -1, true), out ulong listOffsetInModule))
		{
			session.LogError("Cannot detect list offset of struct module::list. VisualKernel will not be able to list loaded modules.");
			return null;
		}

		// Address of the list head itself; the walk stops when it comes back to this address.
		if (!GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("(void *)(&modules)", -1, -1, true), out ulong firstModuleLink))
		{
			session.LogError("Cannot find kernel module list. VisualKernel will not be able to list loaded modules.");
			return null;
		}

		// Closes a progress stage; the two calls sit between the three stage labels passed in
		// GetDependencies.
		task.ReportTaskCompletion(true);

		var links = new List<ulong>();
		var curAddr = firstModuleLink;
		// The walk is capped at 10000 links, so a list that never returns to its head cannot loop
		// forever; a zero pointer also ends it.
		for (int i = 0; i < 10000; i++)
		{
			if (!GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression(string.Format("(void *)((struct list_head *)0x{0:x})->next", curAddr), -1, -1, true), out curAddr))
			{
				session.LogError("Failed to query the address of next module. Your module list can be incomplete.");
				break;
			}
			else if (curAddr == firstModuleLink || curAddr == 0)
				break;
			// Subtracting the member offset gives the enclosing struct module, e.g. a link at
			// 0xffffa008 with offset 0x8 gives 0xffffa000.
			links.Add(curAddr - listOffsetInModule);

			task.ReportTaskProgress(string.Format("{0} modules found", links.Count));
			if (task.IsAborted)
				throw new OperationCanceledException();
		}

		task.ReportTaskCompletion(true);

		// Modules whose name, base or size cannot be read come back null and are left out, so the
		// result can be shorter than links; progress is reported only for modules that are kept.
		for (int i = 0; i < links.Count; i++)
		{
			var mod = PopulateSingleModule(session, links[i]);
			if (mod != null)
			{
				lres.Add(mod);
				if (task.IsAborted)
					throw new OperationCanceledException();
				task.ReportTaskProgress(i, links.Count, "Loading " + mod.Name + "...");
			}
		}

		return lres;
	}

	public List<KernelModuleInfo> GetDependencies(IDebugSession session)
	{
		// Runs the walk inside a host task with three named stages. Aborting the task makes
		// PopulateModuleList throw OperationCanceledException, and that method yields null when
		// either offset probe fails.
		return HostHelpers.AppServices.ExecuteSafe<List<KernelModuleInfo>>(task => PopulateModuleList(task, session),
			"Preparing Linux Kernel Debug Session", 0,
			new string[] { "Detecting kernel settings", "Indexing kernel modules", "Loading module information" });
	}

	/// <summary>
	/// Tries the remembered variant first, then every other path in order; a parse failure or a
	/// zero value counts as a miss. A hit on another path stores its index in workingID. Returns 0
	/// when every path misses, e.g. workingID 0 on a kernel with only core_layout: path 0 misses,
	/// path 1 hits, and workingID becomes 1.
	/// </summary>
	static ulong GetField(IDebugSession connection, ref int workingID, params string[] availablePaths)
	{
		if (workingID >= 0 && workingID < availablePaths.Length)
		{
			if (GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression(availablePaths[workingID], -1, -1, true), out var result))
				if (result != 0)
					return result;
		}

		for (int i = 0; i < availablePaths.Length; i++)
			if (i != workingID)
				if (GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression(availablePaths[i], -1, -1, true), out var result))
					if (result != 0)
					{
						workingID = i;
						return result;
					}

		return 0;
	}

	/// <summary>
	/// Returns null, after logging, when the base or size cannot be read; a missing name is
	/// replaced with one built from the base address.
	/// </summary>
	static KernelModuleInfo PopulateSingleModule(IDebugSession connection, ulong moduleAddress)
	{
		//This code supports pre-4.5 and post-4.5 kernels
		//Pre-4.5 versions of struct module had: char name[MODULE_NAME_LEN], void *module_core, unsigned int core_size
		//Post-4.5 versions of struct module have: char name[MODULE_NAME_LEN], struct module_layout core_layout
		string name = connection.EvaluateExpression(string.Format("((struct module *)0x{0:x})->name", moduleAddress), -1, -1, true);
		name = DebuggerSession.TrimAfterLastQuote(name);

		ulong addr = GetField(connection, ref _ModuleBaseFallbackInd, new string[]{
				string.Format("(void *)((struct module *)0x{0:x})->module_core", moduleAddress),
				string.Format("(void *)((struct module *)0x{0:x})->core_layout.base", moduleAddress),
			});

		if (addr == 0)
		{
			connection.LogError(string.Format("Cannot query module base address for module at 0x{0:x}", moduleAddress));
			return null;
		}

		// e.g. base 0xffffffffc0100000 gives module_ffffffffc0100000.
		if (name == null)
			name = string.Format("module_{0:x}", addr);

		// Shares _ModuleBaseFallbackInd with the base lookup, so after a base hit on core_layout
		// the size lookup tries core_layout.size first; both lists keep the same order so that an
		// index means the same layout in each.
		ulong size = GetField(connection, ref _ModuleBaseFallbackInd, new string[]{
				string.Format("(void *)((struct module *)0x{0:x})->core_size", moduleAddress),
				string.Format("(void *)((struct module *)0x{0:x})->core_layout.size", moduleAddress),
			});
		if (size == 0)
		{
			connection.LogError(string.Format("Cannot query module size for module at 0x{0:x}", moduleAddress));
			return null;
		}

		var result = new KernelModuleInfo { Name = name, Address = addr };
		result.Length = size;
		result.ModuleAddress = moduleAddress;
		// The file name is the module name plus .ko, e.g. foo gives foo.ko.
		result.FileName = name + ".ko";
		return result;
	}

	public bool TryResolve(IDebugSession connection, KernelModuleInfo module, SectionCallbackDelegate callback, bool calledInInit)
	{
		// During initialisation the work runs as a progress task that logs each section and can be
		// aborted; otherwise no task is passed and nothing is logged.
		if (calledInInit)
			return HostHelpers.AppServices.ExecuteSafe<bool>(task => CustomizedRunPopulateSections(connection, module, callback, task),
				"Loading section information", 0, new string[] { "Loading sections" });
		return CustomizedRunPopulateSections(connection, module, callback, null);
	}

	/// <summary>
	/// Returns false and leaves module.Sections untouched when sect_attrs or nsections cannot be
	/// read, or when the task or the callback asks to abort. Sections whose name or address cannot
	/// be read are skipped, so Sections can hold fewer than count entries.
	/// </summary>
	bool CustomizedRunPopulateSections(IDebugSession connection, KernelModuleInfo module, SectionCallbackDelegate callback, IBuildTask loggedTask)
	{
		if (!GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression(string.Format("(void *)((struct module *)0x{0:x})->sect_attrs", module.ModuleAddress), -1, -1, true), out var attrs))
		{
			connection.LogError("Cannot find section information for module " + module.Name);
			return false;
		}

		if (!GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression(string.Format("(void *)((struct module_sect_attrs *)0x{0:x})->nsections", attrs), -1, -1, true), out var count))
		{
			connection.LogError("Cannot determine section count for module " + module.Name);
			return false;
		}

		var list = new List<NamedAddress>();
		// count is read through a (void *) cast and narrowed to int for the loop and for the
		// progress and callback totals.
		for (int i = 0; i < (int)count; i++)
		{
			//Some kernel versions use module_sect_attr::name and others module_sect_attr::battr::attr::name
			var name = DebuggerSession.TrimAfterLastQuote(_SectionNameQuery.FindSectionName(connection, attrs, i));

			if (name == null)
				continue;

			if (!GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression(string.Format("((struct module_sect_attrs *)0x{0:x})->attrs[{1}].address", attrs, i), -1, -1, true), out var addr))
			{
				connection.LogError("Cannot determine load address for section " + name + " in module " + module.Name);
				continue;
			}

			if (loggedTask != null)
			{
				loggedTask.AppendLogLine(string.Format("Found section {0} at 0x{1:x}\r\n", name, addr));
				loggedTask.ReportTaskProgress(i, (int)count, "Loading " + name + "...");
				if (loggedTask.IsAborted)
					return false;
			}

			if (callback != null)
			{
				bool abort = false;
				// The callback sees each index before the section is stored and can stop the whole
				// load by setting abort.
				callback(name, i, (int)count, ref abort);
				if (abort)
					return false;
			}

			list.Add(new NamedAddress(name, addr));
		}

		module.Sections = list.ToArray();
		return true;
	}

	public IWatchSource[] Sources
	{
		get
		{
			// A new array and new hook objects are built on each read, so Snapshot values set on
			// one set are not seen through a later read.
			return new IWatchSource[] { new InitModuleSectionLocator(), new ModuleFreeeLocator(), new TrimExtableSectionLocator() };
		}
	}

	/// <summary>
	/// Section names are looked up as attrs[i].name, then as attrs[i].battr.attr.name; {0} is the
	/// sect_attrs address and {1} the section index.
	/// </summary>
	FieldVariantQuery _SectionNameQuery = new FieldVariantQuery("((struct module_sect_attrs *)0x{0:x})->attrs[{1}].name", "((struct module_sect_attrs *)0x{0:x})->attrs[{1}].battr.attr.name");

	private class FieldVariantQuery
	{
		string[] _Formats;
		/// <summary>
		/// Stays -1 until a format first returns non-null; after that only that format is used,
		/// even if it later returns null.
		/// </summary>
		int _WorkingIndex = -1;

		public FieldVariantQuery(params string[] formats)
		{
			_Formats = formats;
		}

		string Query(IDebugSession session, int index, params object[] args)
		{
			return session.EvaluateExpression(string.Format(_Formats[index], args), -1, -1, true);
		}

		public string FindSectionName(IDebugSession session, params object[] args)
		{
			if (_WorkingIndex >= 0)
				return Query(session, _WorkingIndex, args);

			for (int i = 0; i < _Formats.Length; i++)
			{
				var result = Query(session, i, args);
				if (result != null)
				{
					_WorkingIndex = i;
					return result;
				}
			}

			return null;
		}
	}

	private class InitModuleSectionLocator : IWatchSource
	{
		public string Name { get { return "do_init_module"; } }

		public string[] Keys { get { return new string[] { "trace_module_load" }; } }

		public ModuleHookResult Evaluate(IDebugSession connection, out bool abort)
		{
			abort = false;

			// mod is read from the frame where the debugger stopped; failing to read it sets
			// abort.
			if (!GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression("(void *)mod", -1, -1, true), out var addr))
			{
				abort = true;
				return null;
			}

			var result = new ModuleHookResult { Kind = LaunchMode.None, ModuleAddress = addr, Module = PopulateSingleModule(connection, addr) };

			// A module that cannot be read, or whose name contains a NUL character, aborts instead
			// of being reported.
			if (result.Module == null || result.Module.Name == null || result.Module.Name.IndexOf('\0') != -1)
			{
				abort = true;
				return null;
			}
			return result;
		}
		public DebuggerSession.BreakpointManager.Breakpoint2 Snapshot { get; set; }
	}


	private class ModuleFreeeLocator : IWatchSource
	{
		public string Name { get { return "free_module"; } }

		public string[] Keys { get { return null; } }

		public ModuleHookResult Evaluate(IDebugSession connection, out bool abort)
		{
			abort = false;

			if (!GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression("(void *)mod", -1, -1, true), out var addr))
			{
				abort = true;
				return null;
			}

			return new ModuleHookResult { Kind = LaunchMode.First, ModuleAddress = addr };
		}
		public DebuggerSession.BreakpointManager.Breakpoint2 Snapshot { get; set; }
	}

	private class TrimExtableSectionLocator : IWatchSource
	{
		public string Name { get { return "trim_init_extable"; } }

		public string[] Keys { get { return null; } }

		public ModuleHookResult Evaluate(IDebugSession connection, out bool abort)
		{
			abort = false;

			if (!GDBWorkaroundDatabase.ParseAddr(connection.EvaluateExpression("(void *)mod", -1, -1, true), out var addr))
			{
				abort = true;
				return null;
			}

			return new ModuleHookResult { Kind = LaunchMode.Second, ModuleAddress = addr };
		}
		public DebuggerSession.BreakpointManager.Breakpoint2 Snapshot { get; set; }
	}
}
