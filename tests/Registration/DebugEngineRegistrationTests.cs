/*
 * Runs the debugger registration attributes' Register and Unregister against a fake context and
 * checks the exact registry keys and values they produce. Written values are stored as "key
 * path@value name" in a sorted dictionary. Removed keys are appended to a list. Subkeys are joined
 * with a backslash, so one flat map shows the whole tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.Shell;
using VisualGDB.VSPackage;
using Xunit;

namespace Core.Tests.Registration
{
	/// <summary>
	/// The package's registration attributes write the debugger's registry keys through the
	/// registration context that the installer hands them; here the context records them.
	/// </summary>
	public class DebugEngineRegistrationTests
	{
		/// <summary>
		/// Only CreateKey, the keys it returns and RemoveKey record anything; the other overrides
		/// are stubs that return null, default or their input.
		/// </summary>
		class Registry : RegistrationAttribute.RegistrationContext
		{
			public readonly SortedDictionary<string, object> Values = new SortedDictionary<string, object>();
			public readonly List<string> Removed = new List<string>();

			/// <summary>
			/// Each key carries its full path, so a subkey created from it extends that path.
			/// </summary>
			class RecordingKey : RegistrationAttribute.Key
			{
				readonly Registry _Owner;
				readonly string _Path;
				public RecordingKey(Registry owner, string path) { _Owner = owner; _Path = path; }
				public override void Close() { }
				public override RegistrationAttribute.Key CreateSubkey(string name) => new RecordingKey(_Owner, _Path + "\\" + name);
				/// <summary>
				/// Dictionary.Add throws on a duplicate, so any value written twice under the same
				/// path fails the test.
				/// </summary>
				public override void SetValue(string name, object value) => _Owner.Values.Add(_Path + "@" + name, value);
			}

			public override RegistrationAttribute.Key CreateKey(string name) => new RecordingKey(this, name);
			/// <summary>
			/// Removal only records the name; values already in Values stay there.
			/// </summary>
			public override void RemoveKey(string name) => Removed.Add(name);
			public override string ComponentPath => null;
			public override Type ComponentType => null;
			public override string InprocServerPath => null;
			public override string CodeBase => null;
			public override TextWriter Log => null;
			public override RegistrationMethod RegistrationMethod => default;
			public override string RootFolder => null;
			public override void RemoveValue(string keyname, string valuename) { }
			public override void RemoveKeyIfEmpty(string name) { }
			public override string EscapePath(string str) => str;
		}

		/// <summary>
		/// The engine id is taken from the package's own constant. The port supplier id is written
		/// without braces because the attributes add braces themselves.
		/// </summary>
		const string EngineId = ProjectGuids.DebugEngineGuid, PortSupplierId = "B3B2F2D0-1D3A-4B59-9E3F-27A4E2F0C002";

		[Fact]
		public void EngineIsRegisteredWithItsCapabilitiesAndPortSupplier()
		{
			var registry = new Registry();
			// typeof(string) only serves as some type whose GUID and full name should show up as
			// the CLSID and Name values.
			new ProvideDebugEngineAttribute(typeof(string), EngineId, PortSupplierId) { AddressBP = 1, Disassembly = 1, AutoSelectPriority = 4 }.Register(registry);
			// The key ends in "@", so a value name can be appended directly to it.
			string key = "AD7Metrics\\Engine\\{" + EngineId + "}@";
			Assert.Equal("{" + typeof(string).GUID + "}", registry.Values[key + "CLSID"]);
			Assert.Equal("System.String", registry.Values[key + "Name"]);
			Assert.Equal("{" + PortSupplierId + "}", registry.Values[key + "PortSupplier"]);
			Assert.Equal(1, registry.Values[key + "AddressBP"]);
			Assert.Equal(4, registry.Values[key + "AutoSelectPriority"]);
			// DataBP was not set on the attribute but is still written, as 0.
			Assert.Equal(0, registry.Values[key + "DataBP"]);
			// Pins the exact number of values the engine attribute writes, so adding or dropping
			// one breaks this test.
			Assert.Equal(14, registry.Values.Count);

			// With null as the second argument, no PortPickerCLSID value is written.
			new ProvidePortSupplierAttribute(typeof(int), null, PortSupplierId).Register(registry);
			Assert.Equal("System.Int32", registry.Values["AD7Metrics\\PortSupplier\\{" + PortSupplierId + "}@Name"]);
			Assert.False(registry.Values.ContainsKey("AD7Metrics\\PortSupplier\\{" + PortSupplierId + "}@PortPickerCLSID"));
		}

		[Fact]
		public void SignalsBreakUnlessMarkedWithAnExclamationMark()
		{
			var registry = new Registry();
			// The list is comma-separated, and a leading "!" marks a signal.
			var list = new ProvideDebugExceptionList(EngineId, "Signals", "SIGSEGV,!SIGINT");
			list.Register(registry);
			string key = "AD7Metrics\\Exception\\{" + EngineId + "}\\Signals";
			// The "!" is stripped from the subkey name. The marked SIGINT gets State 32, the same
			// as the category key, while plain SIGSEGV gets 33.
			Assert.Equal(new Dictionary<string, object>
			{
				[key + "@Code"] = 0, [key + "@State"] = 32,
				[key + "\\SIGINT@Code"] = 0, [key + "\\SIGINT@State"] = 32,
				[key + "\\SIGSEGV@Code"] = 0, [key + "\\SIGSEGV@State"] = 33,
			}, registry.Values);
			// Unregister removes only the category key, not each signal's subkey.
			list.Unregister(registry);
			Assert.Equal(new[] { key }, registry.Removed);
		}

		[Fact]
		public void LanguageIsMappedToTheEngineAndNamedForTheLanguageService()
		{
			var registry = new Registry();
			var languages = new ProvideDebugLanguagesAttribute("C/C++", EngineId, "3A12D0B7-C26C-11D0-B442-00A0244A1DD2", "C++");
			languages.Register(registry);
			// The second GUID in this path is supplied by the attribute itself; it is not one of
			// the arguments passed to it.
			string evaluator = "AD7Metrics\\ExpressionEvaluator\\{3A12D0B7-C26C-11D0-B442-00A0244A1DD2}\\{EFAF84B0-C30F-461C-98EB-3770AB31B1C4}";
			string language = "Languages\\Language Services\\C/C++\\Debugger Languages\\{3A12D0B7-C26C-11D0-B442-00A0244A1DD2}";
			Assert.Equal("{" + EngineId + "}", registry.Values[evaluator + "\\Engine@0"]);
			Assert.Equal("C++", registry.Values[evaluator + "@Name"]);
			Assert.Equal("C++", registry.Values[language + "@"]);
			languages.Unregister(registry);
			// Both keys are removed, the evaluator key first and then the language key.
			Assert.Equal(new[] { evaluator, language }, registry.Removed);
		}

		/// <summary>
		/// The exception list sits on the base class and the port supplier on the derived one, so
		/// the forwarder has to look at base types too.
		/// </summary>
		[ProvideDebugExceptionList(EngineId, "Signals", "SIGSEGV")]
		class EngineBase { }

		[ProvidePortSupplier(typeof(int), null, PortSupplierId)]
		class Engine : EngineBase { }

		[Fact]
		public void ForwarderRegistersTheAttributesOfAnotherTypeAndItsBases()
		{
			var registry = new Registry();
			var forwarder = new AttributeRegistrationForwarder(typeof(Engine));
			forwarder.Register(registry);
			Assert.Contains("AD7Metrics\\PortSupplier\\{" + PortSupplierId + "}@Name", registry.Values.Keys);
			Assert.Contains("AD7Metrics\\Exception\\{" + EngineId + "}\\Signals\\SIGSEGV@State", registry.Values.Keys);
			forwarder.Unregister(registry);
			// One removal for each attribute found on Engine and its base.
			Assert.Equal(2, registry.Removed.Count);
		}
	}
}
