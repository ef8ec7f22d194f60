/*
 * Tests the smart-tag code against fakes: an interface tag is shifted down when a line is inserted
 * above it. Each of two same-named interface overloads is matched to its own declaration, using a
 * serialized data block and open buffer text planted in a backend built without its constructor. A
 * dynamic tag is disposed only when it is removed, not when it is moved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using GalleRio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Xunit;

namespace Core.Tests.Editor
{
	public class SmartTagBackendTests
	{
		[Fact]
		public void AnEditOnALineAboveAnInterfaceTagMovesTheTagDown()
		{
			// The fake writes its answer into the out argument a[1]: GetPositionOfLine gives line
			// times 21, which counts the 20 characters plus a line break, and any other call gives
			// 20.
			var lines = FakeObject<Microsoft.VisualStudio.TextManager.Interop.IVsTextLines>.Create((m, a) =>
			{
				// Every line is 20 characters long.
				a[1] = m == "GetPositionOfLine" ? (int)a[0] * 21 : 20;
				return 0;
			});
			var buffer = FakeObject<ITextBuffer>.Create((m, a) => m == "GetTextLines" ? lines : throw new NotSupportedException(m));
			var tag = new ImplementInterfaceSmartTag(buffer, null, new ZalmeZa.SourceCoordinates(2, 6), default, default, "IFoo", null, null);

			// A new line typed at the end of line 0.
			var action = tag.Resolve(buffer, new ZalmeZa.TextChange(new ZalmeZa.SourceCoordinates(0, 20), new ZalmeZa.SourceCoordinates(0, 20), new ZalmeZa.SourceCoordinates(1, 0)), out var result);
			Assert.Equal(SmartTagAction.Insert, action);
			Assert.Equal(3 * 21 + 6, result.Span.Start);
		}

		// An interface declaring two overloads of one method: each missing overload is looked up in
		// the interface's file (its data as the engine gives it) and finds its own declaration.
		[Fact]
		public void EachOverloadOfAnInterfaceMethodFindsItsOwnDeclaration()
		{
			const string text = "\tvirtual void Bar(int a) = 0;\n\tvirtual void Bar(double d) = 0;\n";
			string file = Path.Combine(Path.GetTempPath(), "ifoo.h");
			// Offset of the second declaration, used as the start of scope 2's range.
			int second = text.IndexOf("virtual void Bar(double", StringComparison.Ordinal);
			var data = new DebugData { Jumps = new DebugData.JumpTable() };
			// The two symbols share the display name and differ only in their node IDs, so the
			// lookup cannot tell them apart by name.
			data.Symbols[1] = new DebugData.SymbolInfo("IFoo::Bar") { m_NodeID = "c:@S@IFoo@F@Bar#I#" };
			data.Symbols[2] = new DebugData.SymbolInfo("IFoo::Bar") { m_NodeID = "c:@S@IFoo@F@Bar#d#" };
			// Scope 1 runs from offset 1, just past the leading tab, to the first semicolon; scope
			// 2 runs from the second declaration to the last semicolon.
			data.Jumps.Scopes[1] = new DebugData.LineTable.LineRange(1, 1, text.IndexOf(';'));
			data.Jumps.Scopes[2] = new DebugData.LineTable.LineRange(2, second, text.LastIndexOf(';'));
			byte[] block;
			using (var stream = new MemoryStream())
			{
				// The data goes through BinaryFormatter into the byte block that the fake
				// GetDebugBlock returns.
				new BinaryFormatter().Serialize(stream, data);
				block = stream.ToArray();
			}

			// The project's backend, with its engine database answering the data block request and
			// the interface's file open in the editor.
			var matcher = FakeObject<DirectoryMatcher>.Create((m, a) => m == "GetDebugBlock" ? block : throw new NotSupportedException(m));
			using var manager = new ExecutionManager.ProcessExecutionManager();
			// Built without its constructor: only the database and open buffer fields set below
			// are filled.
			var backend = (ProjectJalsaVioBackend)FormatterServices.GetUninitializedObject(typeof(ProjectJalsaVioBackend));
			typeof(ProjectJalsaVioBackend).GetField("database", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backend, new RemoteObjectHolder<DirectoryMatcher>(manager, () => matcher));
			// The key goes through the backend's own NormalizePath so that it matches the form the
			// backend looks paths up in.
			typeof(ProjectJalsaVioBackend).GetField("openBufferTexts", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backend, new Dictionary<string, string> { [ProjectJalsaVioBackend.NormalizePath(file)] = text });

			// SourceFileInfo is a private nested type, so it is created and called by reflection.
			var infoType = typeof(ImplementInterfaceSmartTag).GetNestedType("SourceFileInfo", BindingFlags.NonPublic);
			var info = Activator.CreateInstance(infoType, file);
			// LoadFileInfo gets the backend so that it can reach the fake database and the open
			// text; FindImplementation runs after it.
			infoType.GetMethod("LoadFileInfo").Invoke(info, new object[] { default(DocumentHandle), backend });
			// Reads the type text of the first parameter in the single parameter list of the
			// declaration found for the symbol.
			string ParameterOf(DebugData.SymbolInfo symbol) =>
				((DeclarationParts)infoType.GetMethod("FindImplementation").Invoke(info, new object[] { symbol })).Parts.OfType<DeclarationParts.ParameterList>().Single().Parameters[0].TypeText;
			Assert.StartsWith("int", ParameterOf(data.Symbols[1]));
			Assert.StartsWith("double", ParameterOf(data.Symbols[2]));
		}

		[Fact]
		public void MovingADynamicTagKeepsItAliveUntilItIsRemoved()
		{
			var snapshot = FakeObject<ITextSnapshot>.Create((m, a) =>
			{
				switch (m)
				{
					case "get_Length": return 100;
					case "CreateTrackingSpan": return FakeObject<ITrackingSpan>.Create((m2, a2) => throw new NotSupportedException(m2));
					default: throw new NotSupportedException(m);
				}
			});
			var view = FakeObject<ITextView>.Create((m, a) => m == "get_TextSnapshot" ? snapshot : throw new NotSupportedException(m));
			int disposed = 0;
			IUniversalSmartTag tag = null;
			// GetHashCode and Equals are answered so that the tag can act as a key in hashed
			// lookups; equality holds only for this proxy itself.
			tag = FakeObject<IUniversalSmartTag>.Create((m, a) =>
			{
				switch (m)
				{
					case "Dispose": disposed++; return null;
					case "GetHashCode": return 1;
					case "Equals": return ReferenceEquals(a[0], tag);
					default: throw new NotSupportedException(m);
				}
			});

			// Saved and restored in finally, so that a context installed while the backend runs
			// does not leak into later tests on this thread.
			var old = SynchronizationContext.Current;
			try
			{
				// The backend posts its work to the GUI thread's queue; DoEvents runs it here.
				var backend = new SmartTagBackend(view);
				backend.AddDynamicTag(tag, new FlatSpan { Start = 10, Length = 5 });
				backend.UpdateDynamicTag(tag, new FlatSpan { Start = 20, Length = 5 }, false);
				Application.DoEvents();
				// Moving the tag must not dispose it.
				Assert.Equal(0, disposed);
				backend.RemoveDynamicTag(tag);
				Application.DoEvents();
				// Removing the tag disposes it exactly once.
				Assert.Equal(1, disposed);
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(old);
			}
		}
	}
}
