/*
 * Builds trace-node trees for variables. ViewBackedNode creates its children lazily on the first
 * full request and rebuilds them after the selected view changes. Struct nodes produce one child
 * per member, using offset or bitfield accessors. Array nodes produce per-element children, a
 * single "[*]" child, or none, depending on the view. Pointer nodes produce a pointer-value child
 * plus a content child chosen by the view. Access lambdas run later against a read context.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;

public partial class TraceBuilder
{
	public static partial class NodeFactory
	{
		public class ViewBackedNode : TraceNodeBase
		{
			/// <summary>
			/// Set once children have been built, or once the build has failed; cleared when the
			/// selected view changes.
			/// </summary>
			bool childrenCreated;
			TraceNodeBase[] children;

			public ViewBackedNode(TraceBuilder builder, TypeDescriptor type, string name, NodeFlags flags, NodeAccess access)
				: base(builder, type, name, flags | NodeFlags.l, access)
			{
			}

			public override ValueSize Size => null;

			protected override TraceNodeBase[] GetChildren(bool cachedOnly)
			{
				if (!childrenCreated)
				{
					// Cache-only callers get null until a full request has built the children.
					if (cachedOnly)
						return null;

					// Set before building, so a build that throws is not retried on every call;
					// the error node is kept instead.
					childrenCreated = true;
					try
					{
						children = CreateChildren()?.ToArray();
					}
					catch (Exception ex)
					{
						// The exception becomes a single error child showing its message, so the
						// tree still renders.
						children = new TraceNodeBase[] { new ErrorNode(s, null, "[error]", ex.Message) };
					}
				}

				return children;
			}

			protected virtual IEnumerable<TraceNodeBase> CreateChildren()
			{
				return null;
			}

			public override ITraceableDataItemView SelectedView
			{
				get => base.SelectedView;
				set
				{
					// Children depend on the view, so changing it forces the next GetChildren call
					// to rebuild them.
					childrenCreated = false;
					base.SelectedView = value;
				}
			}
		}

		private class StructMembersNode : ViewBackedNode
		{
			readonly TypeDescriptor.StructType structType;

			public StructMembersNode(TraceBuilder builder, TypeDescriptor.StructType type, string name, NodeFlags flags, NodeAccess access)
				: base(builder, type, name, AddFlags(flags), access)
			{
				structType = type;
			}

			private static NodeFlags AddFlags(NodeFlags flags)
			{
				return flags | NodeFlags.k;
			}

			protected override IEnumerable<TraceNodeBase> CreateChildren()
			{
				var result = new List<TraceNodeBase>();
				foreach (var member in ((IEnumerable<TypeDescriptor.StructType.StructMember>)structType.f).EnsureNotNull())
				{
					// A member whose type cannot be found gets size -1 and becomes an error node
					// below.
					var memberType = structType.m.f_2(member.j)?.k1();
					int size = memberType?.f_2() ?? -1;

					// When member.l is set, the name is the bracketed type name, otherwise
					// member.s. A null name falls back to text built from the member's offset.
					string name = member.l ? "[" + memberType?.k + "]" : member.s;
					if (name == null)
						name = string.Format("<anonymous member at offset {0}>", member.v);

					// Members of unknown or zero size cannot be traced, so they appear as error
					// nodes and stay visible.
					if (size < 0)
						result.Add(new ErrorNode(s, null, name, "unknown type size for '" + name + "'"));
					else if (size == 0)
						result.Add(new ErrorNode(s, null, name, "cannot trace '" + name + "' because sizeof(" + memberType?.k + ") == 0"));
					else
					{
						ValueLocation accessor;
						// A negative q means a plain member at offset v. Otherwise the bitfield
						// info is built from the member's data and may move the offset through the
						// ref argument.
						if (member.q < 0)
							accessor = new ValueLocation.MemberAtOffset(member.v);
						else
						{
							int offset = member.v;
							var bitfield = BitfieldMemberInfo.FromDWARFTag(member.a, member.e, member.q, size, ref offset);
							accessor = new ValueLocation.Bitfield(offset, bitfield);
						}

						var node = NodeFactory.e(s, memberType, name, NodeFlags.d, new NodeAccess(context => accessor));
						var location = new FileAndLine(s.b?.m(member.x), member.z - 1);
						// A source location is attached only when the file and line form a valid
						// location.
						if (location.IsValid)
							node.SourceLocation = location;
						result.Add(node);
					}
				}

				return result;
			}
		}

		private class ArrayElementsNode : ViewBackedNode
		{
			readonly TypeDescriptor.ArrayType arrayType;
			readonly TypeDescriptor elementType;
			readonly LiveSymbolParser.ArrayLayout layout;

			public ArrayElementsNode(TraceBuilder builder, TypeDescriptor.ArrayType arrayType, TypeDescriptor elementType, string name, NodeFlags flags, LiveSymbolParser.ArrayLayout layout, NodeAccess access)
				: base(builder, arrayType, name, flags | NodeFlags.k | NodeFlags.n, access)
			{
				this.arrayType = arrayType;
				this.elementType = elementType;
				this.layout = layout;

				int count = this.arrayType.e(layout.c).f;
				// At the innermost dimension, PointerType elements with c of 1 also get the view
				// s.e.c and their own persistence key.
				if (IsInnermostDimension && elementType is TypeDescriptor.PointerType pointerType && pointerType.c == 1)
				{
					Views = new ITraceableDataItemView[] { new NormalView(count), new PerItemView(count), s.e.c };
					ViewPersistenceKey = "com.dravidor.string.array";
					return;
				}

				Views = new ITraceableDataItemView[] { new NormalView(count), new PerItemView(count) };
				// The dynamic array view is offered only for one-dimensional arrays.
				if (this.arrayType.a.Count == 1)
					Views = Views.AppendSlow<ITraceableDataItemView>(new DynamicArrayView()).ToArray();
			}

			private bool IsInnermostDimension => layout.c >= arrayType.a.Count - 1;

			public override ValueSize Size
			{
				get
				{
					// Under bp3.StringView the node's size is layout.a times layout.b; for
					// example, 16 and 1 give 16 bytes.
					if (SelectedView is bp3.StringView)
						return new ValueSize.FixedSize(layout.a * layout.b);
					return base.Size;
				}
			}

			protected override IEnumerable<TraceNodeBase> CreateChildren()
			{
				var elementInfo = arrayType.e(layout.c);
				// Under bp3.StringView the node has no children; Size above covers the whole range
				// instead.
				if (SelectedView is bp3.StringView)
					return null;

				if (SelectedView is PerItemView)
				{
					var result = new TraceNodeBase[elementInfo.f];
					bool hadFailures = false;
					// Each element gets its own child at i * layout.b; for example, index 5 with
					// layout.b 4 sits at offset 20. Because accessor is declared inside the loop,
					// each lambda keeps its own offset.
					for (int i = 0; i < result.Length; i++)
					{
						string name = string.Format("[{0}]", i);
						ValueLocation accessor = new ValueLocation.MemberAtOffset(i * layout.b);
						result[i] = CreateElementNode(name, new NodeAccess(context => accessor));
						if (result[i] == null)
							hadFailures = true;
					}

					// Failed children are removed, so later entries shift to lower positions.
					if (hadFailures)
						result = result.WhereNotNullArray();
					return result;
				}

				if (SelectedView is DynamicArrayView dynamicView)
				{
					// One "[*]" child whose run is computed per read context from the view's
					// references.
					var dynamicNode = CreateElementNode("[*]", new NodeAccess(context => dynamicView.CreateAccessor(context, layout.b)));
					if (dynamicNode == null)
						return null;
					return new TraceNodeBase[] { dynamicNode };
				}

				// Default view: one "[*]" child covering a fixed run of the dimension's element
				// count.
				var node = CreateElementNode("[*]", new NodeAccess(context => new ValueLocation.FixedRun(layout.b, elementInfo.f)));
				if (node == null)
					return null;
				return new TraceNodeBase[] { node };
			}

			private TraceNodeBase CreateElementNode(string name, NodeAccess access)
			{
				// The last dimension yields element nodes; earlier dimensions nest another array
				// node for the next dimension of the same array type.
				if (IsInnermostDimension)
					return NodeFactory.e(s, elementType, name, NodeFlags.d, access);

				var childLayout = LiveSymbolParser.ArrayLayout.e(arrayType, elementType, layout.f, layout.c + 1);
				return new ArrayElementsNode(s, arrayType, elementType, name, NodeFlags.d, childLayout, access);
			}

			public override string TypeName => layout.d;

			private class PerItemView : ITraceableDataItemView
			{
				readonly int count;

				public PerItemView(int count)
				{
					this.count = count;
				}

				public string ID => "array.peritem";

				public string UserFriendlyName => "Individual settings for each element";

				public override string ToString() => UserFriendlyName;
			}

			private class NormalView : ITraceableDataItemView
			{
				readonly int count;

				public NormalView(int count)
				{
					this.count = count;
				}

				public string ID => "array.normal";

				/// <summary>
				/// For count 8 this reads "Same settings for all 8 elements".
				/// </summary>
				public string UserFriendlyName => string.Format("Same settings for all {0} elements", count);

				public override string ToString() => UserFriendlyName;
			}

			public class DynamicArrayView : NotifyPropertyChangedImpl, ITraceableDataItemViewWithReferences, ITraceableDataItemView
			{
				readonly TraceableDataItemReferenceDescriptor[] referenceDescriptors;
				/// <summary>
				/// Entries follow ReferenceDescriptors: element count, multiplier and maximum.
				/// </summary>
				TraceableDataItemReference[] references;

				public TraceableDataItemReferenceDescriptor[] ReferenceDescriptors => referenceDescriptors;

				public TraceableDataItemReference[] References
				{
					get => references;
					set
					{
						references = value;
						// UserFriendlyName is built from the references, so it is announced as
						// changed too.
						OnPropertyChanged("References");
						OnPropertyChanged("UserFriendlyName");
					}
				}

				public string ID => "pointer.dynamic";

				public string UserFriendlyName
				{
					get
					{
						var first = References == null ? default(TraceableDataItemReference) : References.TryGet(0);
						if (first.IsValid)
						{
							// A missing or non-constant multiplier counts as 1. A count reference
							// n with multiplier 3 shows "[n]x3 items".
							long multiplier = References.TryGet(1).TryToConstant() ?? 1;
							if (multiplier > 1)
								return string.Format("[{0}]x{1} items", first.UserFriendlyShortName, multiplier);
							return "[" + first.UserFriendlyShortName + "] items";
						}

						return "Dynamic array";
					}
				}

				public override string ToString() => UserFriendlyName;

				public ValueLocation CreateAccessor(ReadContext context, int elementSize)
				{
					// All three references must be set. A null array also fails this check,
					// because its length compares as null.
					if (References?.Length != ReferenceDescriptors.Length)
						throw new Exception("Invalid parameters for a dynamic array");

					// A constant count gives a fixed run of count times multiplier, capped by the
					// maximum. With the default maximum, 10 x 4 gives 40 and 300 x 4 gives 1024.
					if (References[0].IsConstant)
						return new ValueLocation.FixedRun(elementSize, Math.Min((int)(References[0].ToConstant() * References[1].ToConstant()), (int)References[2].ToConstant()));

					// Otherwise the count comes from the context on each read, and the multiplier
					// and maximum are passed along as constants.
					return new ValueLocation.CountedRun(elementSize, context.a_2(References[0]), (int)References[1].ToConstant(), (int)References[2].ToConstant());
				}

				public DynamicArrayView()
				{
					referenceDescriptors = new TraceableDataItemReferenceDescriptor[]
					{
						new TraceableDataItemReferenceDescriptor.ScalarItem("Number of elements"),
						new TraceableDataItemReferenceDescriptor.Constant("Multiplier", 1),
						new TraceableDataItemReferenceDescriptor.Constant("Maximum number of elements", 1024)
					};
				}
			}
		}

		private partial class WrapperNode : ViewBackedNode
		{
			readonly TraceNodeBase child;

			public WrapperNode(TraceBuilder builder, TypeDescriptor type, string name, NodeFlags flags, NodeAccess access, TraceNodeBase child)
				: base(builder, type, name, flags, access)
			{
				this.child = child;
			}

			protected override IEnumerable<TraceNodeBase> CreateChildren()
			{
				// The wrapped child is the only child, whatever view is selected.
				return new TraceNodeBase[] { child };
			}

			public override ValueSize Size => a;
		}

		private class PointerNode : ViewBackedNode
		{
			readonly TypeDescriptor.TypedefType pointerType;
			readonly TypeDescriptor targetType;

			public PointerNode(TraceBuilder builder, TypeDescriptor.TypedefType pointerType, TypeDescriptor targetType, string name, NodeFlags flags, NodeAccess access)
				: base(builder, pointerType, name, flags | NodeFlags.i, access)
			{
				this.pointerType = pointerType;
				this.targetType = targetType;

				// Targets that are PointerType with c of 1 add the view s.e.c and a persistence
				// key alongside the plain and dynamic views.
				if (targetType is TypeDescriptor.PointerType charType && charType.c == 1)
				{
					Views = new ITraceableDataItemView[] { new PlainPointerView(), s.e.c, new ArrayElementsNode.DynamicArrayView() };
					ViewPersistenceKey = "com.dravidor.string.ptr";
					return;
				}

				Views = new ITraceableDataItemView[] { new PlainPointerView(), new ArrayElementsNode.DynamicArrayView() };
			}

			protected override IEnumerable<TraceNodeBase> CreateChildren()
			{
				// The content child depends on the selected view; the pointer-value child at
				// offset 0 precedes it in the result.
				TraceNodeBase content;
				if (SelectedView is bp3.StringView)
				{
					content = new StringNode(s, pointerType, "[string]", NodeFlags.d, new NodeAccess(context => new ValueLocation.Pointee()));
				}
				else if (SelectedView is ArrayElementsNode.DynamicArrayView dynamicView)
				{
					var element = NodeFactory.e(s, targetType, "[*]", NodeFlags.d, new NodeAccess(context =>
					{
						// The element size is looked up at read time, so an unknown size throws
						// then rather than when the tree is built.
						int? size = targetType.f_2();
						if (!size.HasValue)
							throw new Exception("Unknown size for " + targetType?.ToString());
						return dynamicView.CreateAccessor(context, size.Value);
					}));
					// The element sits under a "[i]" wrapper that reads through the pointer.
					content = new WrapperNode(s, pointerType, "[i]", NodeFlags.b | NodeFlags.a, new NodeAccess(context => new ValueLocation.Pointee()), element);
				}
				else
				{
					NodeFlags flags = NodeFlags.o | NodeFlags.b;
					if (targetType is TypeDescriptor.StructType)
						flags |= NodeFlags.a;
					// Default view: a single "[0]" node for the pointed-to value.
					content = NodeFactory.e(s, targetType, "[0]", flags, new NodeAccess(context => new ValueLocation.Pointee()));
				}

				return new TraceNodeBase[]
				{
					new PointerValueNode(s, pointerType, "[pointer value]", NodeFlags.f, new NodeAccess(context => new ValueLocation.MemberAtOffset(0)), pointerType.b, NodeFactory.g(pointerType)),
					content
				};
			}

			private class PlainPointerView : ITraceableDataItemView
			{
				public string ID => "pointer.normal";

				public string UserFriendlyName => "Pointer";

				public override string ToString() => UserFriendlyName;
			}
		}
	}
}
