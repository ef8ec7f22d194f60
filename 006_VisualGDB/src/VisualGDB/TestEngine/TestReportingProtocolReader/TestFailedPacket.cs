using System.IO;

namespace VisualGDB.TestEngine.TestReportingProtocolReader
{
	/// <summary>
	/// Reports that the current test failed, with what is known about the failure: a summary
	/// text, and the call stack where it happened.
	/// </summary>
	public class TestFailedPacket : TestPacket
	{
		public readonly TestObject[] Objects;

		public TestFailedPacket(TestObject[] objects)
		{
			Objects = objects ?? new TestObject[0];
		}

		protected override byte PacketType => TestFailedType;

		protected override void WriteData(BinaryWriter writer)
		{
			writer.Write(Objects.Length);
			foreach (var obj in Objects)
			{
				writer.Write(obj.Kind);
				obj.Write(writer);
			}
		}

		/// <summary>
		/// One piece of information about a failure; each kind is stored with its own kind byte.
		/// </summary>
		public abstract class TestObject
		{
			internal abstract byte Kind { get; }

			internal abstract void Write(BinaryWriter writer);

			/// <summary>
			/// The reason of the failure as text.
			/// </summary>
			public class ErrorSummary : TestObject
			{
				public readonly string Text;

				public ErrorSummary(string text)
				{
					Text = text;
				}

				internal override byte Kind => 1;

				internal override void Write(BinaryWriter writer)
				{
					WriteString(writer, Text);
				}
			}

			/// <summary>
			/// A function with the source file and line it was at.
			/// </summary>
			public class CodeLocation : TestObject
			{
				public readonly string Function;
				public readonly string File;
				public readonly int Line;

				public CodeLocation(string function, string file, int line)
				{
					Function = function;
					File = file;
					Line = line;
				}

				internal override byte Kind => 2;

				internal override void Write(BinaryWriter writer)
				{
					WriteString(writer, Function);
					WriteString(writer, File);
					writer.Write(Line);
				}
			}

			/// <summary>
			/// The call stack at the failure, innermost frame first.
			/// </summary>
			public class CallStack : TestObject
			{
				public readonly CodeLocation[] Frames;

				public CallStack(CodeLocation[] frames)
				{
					Frames = frames ?? new CodeLocation[0];
				}

				internal override byte Kind => 3;

				internal override void Write(BinaryWriter writer)
				{
					writer.Write(Frames.Length);
					foreach (var frame in Frames)
						frame.Write(writer);
				}
			}
		}
	}
}
