/*
 * Builds a tree of traceable data items from debug type descriptions. The DataItemTree constructor
 * passes itself to ItemFactory.Create, which chooses an item class by the kind of DataType:
 * structs, pointers, arrays, scalars, or an ErrorItem when something cannot be resolved. Nested
 * items reach the shared valueProvider and fileNameDisplay through their Owner2 reference.
 * Container items build their children lazily on the first LoadChildren call, cache them, and drop
 * the cache whenever SelectedView changes. Each item holds a SchemaFactory that GetTraceSchemaNode
 * invokes to compute the item's ValueLocation, such as a member offset, bitfield, pointee, or
 * fixed or counted run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// Holds the root item together with the services its descendants share, which nested items read
/// through the DataItemTree they were given.
/// </summary>
public class DataItemTree
{
    /// <summary>
    /// Nested item classes read this private field directly to get scalar views and the shared
    /// StringView.
    /// </summary>
    readonly ValueProvider valueProvider;
    private readonly ITraceableDataItem dataItem;
    public readonly ViewStateStore Context;
    /// <summary>
    /// Used only when struct children are built, to turn member.x into a file name through q; it
    /// may be null, in which case the file name is null.
    /// </summary>
    private readonly ll2 fileNameDisplay;

    public ITraceableDataItem DataItem => dataItem;

    /// <summary>
    /// valueProvider must be assigned before Create runs, because the ScalarDataItem, ArrayItem and
    /// PointerItem constructors read it. Context and fileNameDisplay are assigned afterwards; the
    /// shown constructors do not read them, and fileNameDisplay is read only when children are
    /// created later.
    /// </summary>
    public DataItemTree(string name, DataType type, ValueProvider context, ItemFactory.SchemaFactory traceExpression, ViewStateStore dataSource, ViewOptions flags, ll2 fileNameDisplay, FileAndLine location = default(FileAndLine))
    {
        this.valueProvider = context;
        var newItem = ItemFactory.Create(this, type, name, flags, traceExpression);
        // The default location is not valid, so omitting the argument leaves the item's
        // SourceLocation untouched.
        if (location.IsValid)
            newItem.SourceLocation = location;

        this.dataItem = newItem;
        this.Context = dataSource;
        this.fileNameDisplay = fileNameDisplay;
    }

    public static class ItemFactory
    {
        /// <summary>
        /// Returns HexInt64 only when a equals 8; every other value, for example 4 or 2, gives
        /// HexInt32. The same a is also used as the pointer's fixed size.
        /// </summary>
        static ScalarVariableType GetPointerValueType(DataType.d1 x)
        {
            if (x.a == 8)
                return ScalarVariableType.HexInt64;
            else
                return ScalarVariableType.HexInt32;
        }

        /// <summary>
        /// Dispatches in order: struct, then pointer, then array, and otherwise scalar. The catch
        /// turns any exception into an ErrorItem, so callers such as CreateChildren always receive
        /// an item instead of an exception.
        /// </summary>
        public static DataItemBase Create(DataItemTree context, DataType type, string name, ViewOptions flags, SchemaFactory ax)
        {
            try
            {
                if (type is DataType.DebugStructType structType)
                    return new StructItem(context, structType, name, flags, ax);

                if (type is DataType.d1 pointerType)
                {
                    // The destination type is looked up through type.l.f_2 using pointerType.c; a
                    // non-null result is passed through s() and becomes the PointerItem's target.
                    var dest = type.l.f_2(pointerType.c);
                    if (dest != null)
                        return new PointerItem(context, pointerType, dest.s(), name, flags, ax);

                    // Without a destination, a positive a still gives a hex scalar of that size. A
                    // zero or negative a falls through to an error item.
                    if (pointerType.a > 0)
                        return new ScalarDataItem(context, type, name, flags, ax, pointerType.a, GetPointerValueType(pointerType));

                    return new ErrorItem(context, type, name, "unknown pointer eize");
                }

                // An array needs all three of these: a resolved element type, at least one entry
                // in arrayType.d, and a value from b_2 on the element type, which becomes the
                // stride. Missing any of them produces the error item below.
                if (type is DataType.r arrayType)
                {
                    var item_type = type.l.f_2(((DataType.h1)arrayType).c);
                    if (item_type != null && arrayType.d.Count > 0)
                    {
                        item_type = item_type.s();
                        // The null-conditional covers s() returning null; stride is then null and
                        // the error item below is returned.
                        var stride = item_type?.b_2();
                        if (stride.HasValue)
                        {
                            // Level 0 is passed, so the returned ArrayItem represents the
                            // outermost level. Deeper levels are created by CreateElement.
                            var nestedArray = ow.d1.d(arrayType, item_type, stride.Value, 0);
                            return new ArrayItem(context, arrayType, item_type, name, flags, nestedArray, ax);
                        }
                    }

                    return new ErrorItem(context, type, name, "unknown array parameters");
                }
                else
                {
                    var size = type.b_2();
                    if (size.HasValue)
                        return new ScalarDataItem(context, type, name, flags, ax, size.Value, GetVariableType(type));
                    else
                        return new ErrorItem(context, type, name, "sizeof(" + type?.e + ") is unknown");
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes ReasonIfUntraceable on the error item.
                return new ErrorItem(context, type, name, ex.Message);
            }
        }

        /// <summary>
        /// Only DataType.c maps to a real scalar type. Its third argument is true only when prim.a
        /// equals DW_ATE_address, and a null prim.i is passed as its default value. Any other
        /// DataType yields Invalid.
        /// </summary>
        public static ScalarVariableType GetVariableType(DataType type)
        {
            if (type is DataType.c prim)
                return ow.i(prim.a, prim.i.GetValueOrDefault(), prim?.a == ZalmeZa.ELFParser.DwarfConstants.dwarf_encoding.DW_ATE_address);
            else
                return ScalarVariableType.Invalid;
        }

        /// <summary>
        /// Shared state for every item kind. Value is left empty until GetTraceSchemaNode runs the
        /// item's SchemaFactory.
        /// </summary>
        public abstract class DataItemBase : ITraceableDataItem, IDebugValueInfo
        {
            protected readonly DataItemTree Owner2;
            protected readonly DataType Type;
            private SchemaFactory schemaFactory;
            readonly string name;
            private string reasonIfUntraceable;
            private readonly ViewOptions flags;
            private string viewPersistenceKey;
            private FileAndLine sourceLocation;
            private DataSize size;
            private ITraceableDataItemView[] views;
            private ITraceableDataItemView selectedView;
            public abstract ValueStorage Owner { get; }
            private ValueLocation schema;
            private bool schemaChanged = true;

            protected DataItemBase(DataItemTree context, DataType type, string name, ViewOptions flags, SchemaFactory ax)
            {
                Owner2 = context;
                this.Type = type;
                this.name = name;
                this.flags = flags;
                this.schemaFactory = ax;
                // Size becomes 0 when type is null or b_2 has no value. This is the case for the
                // error items created with a null type.
                this.Size = new DataSize(type?.b_2() ?? 0);
            }

            public string Name => name;
            /// <summary>
            /// Reuses Name, so an array element's ID is just its label, for example "[3]".
            /// </summary>
            public string UniqueID => Name;
            public string ReasonIfUntraceable { get => reasonIfUntraceable; protected set => reasonIfUntraceable = value; }
            public ViewOptions Flags => flags;
            public string ViewPersistenceKey { get => viewPersistenceKey; protected set => viewPersistenceKey = value; }
            public FileAndLine SourceLocation { get => sourceLocation; set => sourceLocation = value; }
            public DataSize Size { get => size; protected set => size = value; }
            public virtual string TypeName => Type?.n(ComponentFlags.a);

            /// <summary>
            /// Always requests a full load. Leaf items return null, and containers build and cache
            /// their children on the first call.
            /// </summary>
            public ITraceableDataItem[] LoadChildren()
            {
                var result = LoadChildrenCore(false);
                return result;
            }

            protected virtual DataItemBase[] LoadChildrenCore(bool cachedOnly)
            {
                return null;
            }

            /// <summary>
            /// The setter selects the first view only when nothing is selected yet. A view chosen
            /// earlier, as in EmptyPointerItem, is kept, and an empty array leaves the selection
            /// null.
            /// </summary>
            public ITraceableDataItemView[] Views
            {
                get => views;
                protected set
                {
                    views = value;
                    if (selectedView == null)
                        selectedView = value?.FirstOrDefault();
                }
            }

            public virtual ITraceableDataItemView SelectedView { get => selectedView; set => selectedView = value; }

            /// <summary>
            /// Null whenever the selected view does not implement ITracedDataValueView.
            /// </summary>
            public ITracedDataValueView ValueView => SelectedView as ITracedDataValueView;

            public ValueLocation Value
            {
                get => schema;
                private set
                {
                    schema = value;
                    schemaChanged = true;
                }
            }

            /// <summary>
            /// Maps three flag bits independently: Option64 to Added, Option32 to Modified and
            /// Option2048 to Deleted. For example, a pointer's "[pointer value]" child carries
            /// Option64 and reports Added, while every ArrayItem carries Option2048 and reports
            /// Deleted.
            /// </summary>
            public ChangeFlags Source
            {
                get
                {
                    var result = ChangeFlags.None;
                    if (FlagsHelper.b(Flags, ViewOptions.Option64))
                        result |= ChangeFlags.Added;
                    if (FlagsHelper.b(Flags, ViewOptions.Option32))
                        result |= ChangeFlags.Modified;
                    if (FlagsHelper.b(Flags, ViewOptions.Option2048))
                        result |= ChangeFlags.Deleted;
                    return result;
                }
            }

            /// <summary>
            /// Re-runs the factory on every call and overwrites Value. Error items have no factory,
            /// so their Value becomes null.
            /// </summary>
            public virtual IDebugValueInfo GetTraceSchemaNode(ITraceItemResolver resolver)
            {
                this.Value = schemaFactory?.Invoke(resolver);
                return this;
            }

            /// <summary>
            /// Combines Name with a bracketed string that SizeFormatter.x builds from the runtime
            /// class name.
            /// </summary>
            public override string ToString() => Name + " [" + SizeFormatter.x(this.GetType().Name, '+', default) + "]";
        }

        /// <summary>
        /// Leaf item whose views and fixed-size storage both come from the same fixedSize. Its
        /// views are chosen by the scalar type.
        /// </summary>
        class ScalarDataItem : DataItemBase
        {
            private readonly ValueStorage owner;

            public ScalarDataItem(DataItemTree context, DataType type, string name, ViewOptions flags, SchemaFactory ax, int fixedSize, ScalarVariableType primitive) : base(context, type, name, flags, ax)
            {
                this.Views = context.valueProvider.GetScalarViews(fixedSize, primitive);
                this.owner = new ValueStorage.FixedSizeVariableType(fixedSize);
            }

            public override ValueStorage Owner => owner;
        }

        /// <summary>
        /// Preselects the string view before Views is ever set, so that selection stays fixed. It
        /// is used only as a pointer's "[string]" child.
        /// </summary>
        class EmptyPointerItem : DataItemBase
        {
            private readonly ValueStorage owner;

            public EmptyPointerItem(DataItemTree context, DataType type, string name, ViewOptions flags, SchemaFactory ax) : base(context, type, name, flags, ax)
            {
                this.SelectedView = context.valueProvider.StringView;
                this.owner = new ValueStorage.RawBlock(-1);
            }

            public override ValueStorage Owner => owner;
        }

        /// <summary>
        /// Carries no flags and no schema factory, so it reports only its reason text and has null
        /// storage.
        /// </summary>
        class ErrorItem : DataItemBase
        {
            public ErrorItem(DataItemTree context, DataType type, string name, string comment) : base(context, type, name, ViewOptions.None, default(SchemaFactory))
            {
                this.ReasonIfUntraceable = comment;
            }

            public override ValueStorage Owner => null;
        }

        /// <summary>
        /// Adds Option4 to whatever flags it receives, and caches the result of CreateChildren.
        /// </summary>
        public class ContainerItem : DataItemBase
        {
            bool childrenLoaded;
            private DataItemBase[] children;

            public ContainerItem(DataItemTree context, DataType type, string name, ViewOptions flags, SchemaFactory ax) : base(context, type, name, flags | ViewOptions.Option4, ax)
            {
            }

            public override ValueStorage Owner => null;

            /// <summary>
            /// When cachedOnly is true and nothing is loaded yet, this returns null without
            /// building. childrenLoaded is set before CreateChildren runs, so a failure is cached
            /// as a single "[error]" item and is not retried on every call.
            /// </summary>
            protected override DataItemBase[] LoadChildrenCore(bool cachedOnly)
            {
                if (!childrenLoaded)
                {
                    if (cachedOnly)
                        return null;

                    childrenLoaded = true;
                    try
                    {
                        children = CreateChildren()?.ToArray();
                    }
                    catch (Exception ex)
                    {
                        children = new[]
                        {
                            new ErrorItem(Owner2, null, "[error]", ex.Message),
                        };
                    }
                }

                return children;
            }

            protected virtual IEnumerable<DataItemBase> CreateChildren() => null;

            /// <summary>
            /// Switching views clears the cache, so the next LoadChildren rebuilds the children for
            /// the new view. The base Views setter writes the field directly and therefore does not
            /// trigger this reset.
            /// </summary>
            public override ITraceableDataItemView SelectedView { get => base.SelectedView; set { childrenLoaded = false; base.SelectedView = value; } }
        }

        class StructItem : ContainerItem
        {
            protected DataType.DebugStructType structType;

            public StructItem(DataItemTree context, DataType.DebugStructType type, string name, ViewOptions flags, SchemaFactory ax) : base(context, type, name, WithStructFlags(flags), ax)
            {
                structType = type;
            }

            static ViewOptions WithStructFlags(ViewOptions flags)
            {
                return flags | ViewOptions.Option16;
            }

            /// <summary>
            /// Each member is resolved through structType.l.f_2(member.n)?.s(). An unresolved type
            /// gives size -1. When member.u is set, the name is the bracketed type name; otherwise
            /// it is member.p, and if that is null the name falls back to one built from offset
            /// member.z.
            /// </summary>
            protected override IEnumerable<DataItemBase> CreateChildren()
            {
                List<DataItemBase> result = new List<DataItemBase>();
                foreach (var member in structType.e.EnsureNotNull())
                {
                    var mt = structType.l.f_2(member.n)?.s();
                    var size = mt?.b_2() ?? -1;
                    var mname = member.u ? "[" + mt?.e + "]" : member.p;
                    if (mname == null)
                        mname = string.Format("<anonymous member at offset {0}>", member.z);

                    // Members of unknown or zero size become error items, so the remaining members
                    // are still listed.
                    if (size < 0)
                        result.Add(new ErrorItem(Owner2, null, mname, "unknown type size for '" + mname + "'"));
                    else if (size == 0)
                        result.Add(new ErrorItem(Owner2, null, mname, "cannot trace '" + mname + "' because sizeof(" + mt?.e + ") == 0"));
                    else
                    {
                        ValueLocation memberSchema;
                        // A negative member.y means a plain member at offset z. Otherwise
                        // FromDWARFTag builds bitfield info and may adjust off through the ref
                        // parameter before the Bitfield location is created.
                        if (member.y < 0)
                            memberSchema = new ValueLocation.MemberAtOffset(member.z);
                        else
                        {
                            int off = member.z;
                            var info = VisualGDBExtensibility.LiveWatch.BitfieldMemberInfo.FromDWARFTag(member.h, member.j, member.y, size, ref off);
                            memberSchema = new ValueLocation.Bitfield(off, info);
                        }

                        // The factory ignores the resolver and always returns the schema captured
                        // here.
                        var dec = new SchemaFactory(_ => memberSchema);
                        // Recursion lets nested structs, pointers and arrays inside a struct
                        // produce their own item kinds.
                        var item = Create(Owner2, mt, mname, ViewOptions.None, dec);
                        var loc = new FileAndLine(Owner2.fileNameDisplay?.q(member.x), member.l - 1);
                        if (loc.IsValid)
                            item.SourceLocation = loc;
                        result.Add(item);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// One ArrayItem exists per dimension level; arrayInfo.c is that level. It always carries
        /// Option16 and Option2048.
        /// </summary>
        class ArrayItem : ContainerItem
        {
            protected readonly DataType.r arrayType;
            protected readonly DataType elementType;
            private readonly ow.d1 arrayInfo;

            public ArrayItem(DataItemTree context, DataType.r type, DataType itemType, string name, ViewOptions flags, ow.d1 nestedArrayInfo, SchemaFactory ax) : base(context, type, name, flags | ViewOptions.Option16 | ViewOptions.Option2048, ax)
            {
                arrayType = type;
                elementType = itemType;
                arrayInfo = nestedArrayInfo;
                var sn = arrayType.b(nestedArrayInfo.c);
                var elementCount = sn.d;

                // At the innermost level, a DataType.c element with i equal to 1 gets the string
                // view and its own persistence key. The early return leaves out DynamicArrayView.
                // Other arrays get the shared and per-item views, plus the dynamic view only when
                // arrayType.d has exactly one entry.
                if (this.IsInnermostDimension)
                    if (itemType is DataType.c c && c.i == 1)
                    {
                        Views = new ITraceableDataItemView[] { new SharedSizeView(elementCount), new PerItemView(elementCount), Owner2.valueProvider.StringView };
                        ViewPersistenceKey = "com.dravidor.string.array";
                        return;
                    }
                Views = new ITraceableDataItemView[] { new SharedSizeView(elementCount), new PerItemView(elementCount) };
                if (arrayType.d.Count == 1)
                    Views = Views.AppendSlow(new DynamicArrayView()).ToArray();
            }

            /// <summary>
            /// With two entries in arrayType.d, level 0 is not innermost and level 1 is.
            /// </summary>
            bool IsInnermostDimension => arrayInfo.c >= arrayType.d.Count - 1;

            /// <summary>
            /// In string view the storage is a raw block of a × e bytes, for example 16 × 1 = 16.
            /// In every other view it is ContainerItem's null.
            /// </summary>
            public override ValueStorage Owner
            {
                get
                {
                    if (SelectedView is ValueProvider.StringValueView)
                        return new ValueStorage.RawBlock(arrayInfo.a * arrayInfo.e);
                    else
                        return base.Owner;
                }
            }

            /// <summary>
            /// String view has no children. PerItemView gives one child per element.
            /// DynamicArrayView gives one "[*]" child whose count comes from its references. Any
            /// other view gives one "[*]" child laid out as a FixedRun of subrange.d elements with
            /// stride e.
            /// </summary>
            protected override IEnumerable<DataItemBase> CreateChildren()
            {
                var subrange = arrayType.b(arrayInfo.c);
                ValueLocation dec(ITraceItemResolver _) => new ValueLocation.FixedRun(arrayInfo.e, subrange.d);
                if (SelectedView is ValueProvider.StringValueView)
                {
                    return null;
                }

                if (SelectedView is PerItemView)
                {
                    DataItemBase[] result = new DataItemBase[subrange.d];
                    bool hasNulls = false;
                    for(int i = 0; i < result.Length; i++)
                    {
                        var idx = i;
                        var name = string.Format("[{0}]", idx);
                        // Element offsets step by arrayInfo.e; with e = 4, element [3] sits at
                        // offset 12.
                        var elementSchema = new ValueLocation.MemberAtOffset(idx * arrayInfo.e);
                        result[i] = CreateElement(name, new SchemaFactory(_ => elementSchema));
                        if (result[i] == null)
                            hasNulls = true;
                    }

                    if (hasNulls)
                        result = result.WhereNotNullArray();
                    return result;
                }
                else
                {
                    var partial = SelectedView as DynamicArrayView;
                    DataItemBase dest;

                    if (partial != null)
                    {
                        // The dynamic view's references are read only when the factory runs, not
                        // now. Changing them later is therefore reflected in the next schema that
                        // is computed.
                        dest = CreateElement("[*]", new SchemaFactory(_ => partial.CreateSchema(_, arrayInfo.e)));
                        return dest == null ? null : new[] { dest };
                    }

                    dest = CreateElement("[*]", new SchemaFactory(dec));
                    return dest == null ? null : new[] { dest };
                }
            }

            /// <summary>
            /// At the innermost level the element type goes through Create. Otherwise a new
            /// ArrayItem is built for level c + 1, with arrayInfo.b in the same argument position
            /// that was used for the stride at level 0.
            /// </summary>
            DataItemBase CreateElement(string name, SchemaFactory ax)
            {
                if (IsInnermostDimension)
                    return Create(Owner2, elementType, name, ViewOptions.None, ax);

                var delta = ow.d1.d(arrayType, elementType, arrayInfo.b, arrayInfo.c + 1);
                return new ArrayItem(Owner2, arrayType, elementType, name, ViewOptions.None, delta, ax);
            }

            public override string TypeName => arrayInfo.f;

            class PerItemView : ITraceableDataItemView
            {
                private readonly int elementCount;

                public PerItemView(int elementCount)
                {
                    this.elementCount = elementCount;
                }

                public string ID => "array.peritem";
                public string UserFriendlyName => "Individual settings for each element";
                public override string ToString()
                {
                    return UserFriendlyName;
                }
            }

            class SharedSizeView : ITraceableDataItemView
            {
                private readonly int elementCount;

                public SharedSizeView(int elementCount)
                {
                    this.elementCount = elementCount;
                }

                public string ID => "array.normal";
                /// <summary>
                /// With 8 elements this reads "Same settings for all 8 elements".
                /// </summary>
                public string UserFriendlyName => string.Format("Same settings for all {0} elements", elementCount);
                public override string ToString()
                {
                    return UserFriendlyName;
                }
            }

            /// <summary>
            /// Describes three references: a scalar element count, a multiplier that defaults to
            /// the constant 1, and a maximum that defaults to the constant 1024.
            /// </summary>
            public class DynamicArrayView : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, ITraceableDataItemViewWithReferences
            {
                readonly TraceableDataItemReferenceDescriptor[] descriptors = new[]
                {
                    new TraceableDataItemReferenceDescriptor.ScalarItem("Number of elements"), 
                    new TraceableDataItemReferenceDescriptor.Constant("Multiplier", 1),
                    new TraceableDataItemReferenceDescriptor.Constant("Maximum number of elements", 1024),
                };

                TraceableDataItemReference[] references;

                public TraceableDataItemReferenceDescriptor[] ReferenceDescriptors => descriptors;
                public TraceableDataItemReference[] References
                {
                    get => references;
                    // Both notifications are raised because the displayed name is derived from the
                    // references.
                    set
                    {
                        references = value;
                        OnPropertyChanged(nameof(References));
                        OnPropertyChanged(nameof(UserFriendlyName));
                    }
                }

                public string ID => "pointer.dynamic";

                /// <summary>
                /// With a valid first reference whose short name is len and a multiplier of 4, this
                /// yields "[len]x4 items". A multiplier of 1, or one that is not constant, gives
                /// "[len] items", and without a valid first reference the name is "Dynamic array".
                /// </summary>
                public string UserFriendlyName
                {
                    get
                    {
                        var len = References == null ? default(TraceableDataItemReference) : References.TryGet(0);
                        if (len.IsValid)
                        {
                            var mul = References.TryGet(1).TryToConstant() ?? 1;
                            if (mul > 1)
                                return string.Format("[{0}]x{1} items", len.UserFriendlyShortName, mul);
                            else
                                return "[" + len.UserFriendlyShortName + "] items";
                        }
                        else
                            return "Dynamic array";
                    }
                }

                public override string ToString()
                {
                    return UserFriendlyName;
                }

                /// <summary>
                /// Throws unless exactly three references are set. A constant count is multiplied
                /// and capped, so 10 × 4 gives 40 elements while 500 × 4 is limited to 1024. A
                /// non-constant count is resolved through the resolver and becomes a CountedRun
                /// that carries the multiplier and the maximum.
                /// </summary>
                public ValueLocation CreateSchema(ITraceItemResolver resolver, int stride)
                {
                    if (References?.Length != ReferenceDescriptors.Length)
                        throw new Exception("Invalid parameters for a dynamic array");
                    if (References[0].IsConstant)
                        return new ValueLocation.FixedRun(stride, Math.Min((int)(References[0].ToConstant() * References[1].ToConstant()), (int)References[2].ToConstant()));
                    else
                        return new ValueLocation.CountedRun(stride, resolver.Resolve(References[0]), (int)References[1].ToConstant(), (int)References[2].ToConstant());
                }
            }
        }

        /// <summary>
        /// Wraps a single prebuilt child and returns it as its only child.
        /// </summary>
        class ValueItem : ContainerItem
        {
            private readonly DataItemBase child;
            private readonly ValueStorage owner;

            public ValueItem(DataItemTree context, DataType type, string name, ViewOptions flags, SchemaFactory ax, DataItemBase child) : base(context, type, name, flags, ax)
            {
                this.child = child;
            }

            protected override IEnumerable<DataItemBase> CreateChildren()
            {
                return new[] { this.child };
            }

            public override ValueStorage Owner => this.owner;
        }

        class PointerItem : ContainerItem
        {
            protected readonly DataType.d1 pointerType;
            private readonly DataType targetType;

            /// <summary>
            /// Adds Option128. A DataType.c target with i equal to 1 also offers the string view
            /// and uses its own persistence key.
            /// </summary>
            public PointerItem(DataItemTree context, DataType.d1 type, DataType dest, string name, ViewOptions flags, SchemaFactory ax) : base(context, type, name, flags | ViewOptions.Option128, ax)
            {
                this.pointerType = type;
                this.targetType = dest;
                if (dest is DataType.c c && c.i == 1)
                {
                    Views = new ITraceableDataItemView[] { new PointerNormalView(), Owner2.valueProvider.StringView, new ArrayItem.DynamicArrayView() };
                    ViewPersistenceKey = "com.dravidor.string.ptr";
                    return;
                }
                Views = new ITraceableDataItemView[] { new PointerNormalView(), new ArrayItem.DynamicArrayView() };
            }

            /// <summary>
            /// Always returns two children: a hex "[pointer value]" at offset 0, followed by a
            /// target that depends on the view. The target is a "[string]" item in string view, an
            /// "[i]" wrapper around a dynamic "[*]" run in DynamicArrayView, and otherwise a "[0]"
            /// pointee.
            /// </summary>
            protected override IEnumerable<DataItemBase> CreateChildren()
            {
                DataItemBase dest;
                if (SelectedView is ValueProvider.StringValueView)
                    dest = new EmptyPointerItem(Owner2, this.pointerType, "[string]", ViewOptions.None, new SchemaFactory(_ => new ValueLocation.Pointee()));
                else
                {
                    var partial = SelectedView as ArrayItem.DynamicArrayView;
                    if (partial != null)
                    {
                        // The target size is checked only when the schema is requested. An unknown
                        // size therefore surfaces as an exception from GetTraceSchemaNode, not
                        // from LoadChildren.
                        ValueLocation dec1(ITraceItemResolver _)
                        {
                            var sz = this.targetType.b_2();
                            if (!sz.HasValue)
                                throw new Exception("Unknown size for " + this.targetType);
                            return partial.CreateSchema(_, sz.Value);
                        }

                        var sub = Create(Owner2, this.targetType, "[*]", ViewOptions.None, new SchemaFactory(dec1));
                        dest = new ValueItem(Owner2, this.pointerType, "[i]", ViewOptions.Option8 | ViewOptions.Option32, new SchemaFactory(_ => new ValueLocation.Pointee()), sub);
                    }
                    else
                    {
                        // Struct targets also get Option32, which Source reports as Modified.
                        var flags = ViewOptions.Option2 | ViewOptions.Option8;
                        if (this.targetType is DataType.DebugStructType)
                            flags |= ViewOptions.Option32;
                        dest = Create(Owner2, this.targetType, "[0]", flags, new SchemaFactory(_ => new ValueLocation.Pointee()));
                    }
                }

                return new[] {
                    new ScalarDataItem(Owner2, this.pointerType, "[pointer value]", ViewOptions.Option64, new SchemaFactory(_ => new ValueLocation.MemberAtOffset(0)), this.pointerType.a, GetPointerValueType(this.pointerType)),
                    dest
                };
            }

            private class PointerNormalView : ITraceableDataItemView
            {
                public string ID => "pointer.normal";

                public string UserFriendlyName => "Pointer";

                public override string ToString()
                {
                    return UserFriendlyName;
                }
            }
        }
        /// <summary>
        /// Computes an item's ValueLocation when GetTraceSchemaNode is called; most factories here
        /// ignore the resolver and return a fixed location.
        /// </summary>
        public delegate ValueLocation SchemaFactory(ITraceItemResolver resolver);
    }
}
