/*
 * Registers three statement handlers, set, absrel and chained, that turn a statement's arguments
 * into an editable list over variables of the makefile found by the statement's origin path.
 * ComponentMkVariable wraps one Append-kind variable from GetDerivedProperty and caches its words
 * as VariableValue2 entries. Each edit rewrites the whole variable content, calls ApplyEdit and
 * then the OnCommit hook. Change events from the property mark the cache stale, so the next
 * GetListItems re-reads the words. AbsRelVariable splits values between two such variables by
 * whether PathHelper treats them as relative. ChainedVariable also makes sure other variables
 * reference the edited one.
 */
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

class ComponentMkEditor : StatementBuilder<EspIdfSettingsEditor, ValueEntry>
{
    /// <summary>
    /// The base receives empty error and condition arrays; the three Add calls make each handler
    /// available by its Name.
    /// </summary>
    public ComponentMkEditor()
        : base(new ProcessingError[0], new Condition2[0])
    {
        Add(new ComponentMkVariable.SetVariableHandler());
        Add(new AbsRelVariable.AbsRelHandler());
        Add(new ChainedVariable.ChainedHandler());
    }

    private class ComponentMkVariable : ArgumentModel.IEntrySet, ArgumentModel.ICommandSet, ArgumentModel.IListValues
    {
        /// <summary>
        /// File context that every property lookup for this variable goes through, in both the
        /// constructor and GetListItems.
        /// </summary>
        ConfigEditorContext Owner;
        protected readonly string VariableName;

        /// <summary>
        /// Backing field; assign through PropertyInfo so that the change handlers get attached.
        /// </summary>
        EspIdfSettingsEditor _PropertyInfo;
        /// <summary>
        /// Cached entries, null until GetListItems first runs; ApplyChanges writes nothing while it
        /// is null.
        /// </summary>
        List<VariableValue2> ListItems;
        /// <summary>
        /// Set by either change handler when the property changed after ListItems was built;
        /// GetListItems rebuilds the list and clears it.
        /// </summary>
        bool Refreshed;

        public ComponentMkVariable(ConfigEditorContext owner, string variableName)
        {
            Owner = owner;

            VariableName = variableName;

            // Looks the variable up with the third argument false; if that yields null,
            // GetListItems(true) retries with true before writing.
            PropertyInfo = Owner.GetDerivedProperty(VariableName, Makefile.AssignmentKind.Append, false, null, ExecutionMode.Parallel);
        }

        public IEnumerable<StatementBase> Items
        {
            get { return new EspIdfSettingsEditor[] { PropertyInfo }.WhereNotNullArray(); }
        }

        public IEnumerable<KeyValuePair<string, ArgumentModel.IListValues>> Pairs
        {
            // Exposes this object as the only list under a null key, which matches FindEntry
            // returning this for a null or empty name.
            get { return new KeyValuePair<string, ArgumentModel.IListValues>[] { new KeyValuePair<string, ArgumentModel.IListValues>(null, this) }; }
        }

        public ArgumentModel.IListValues FindEntry(string name, bool autoCreate = true)
        {
            // Only the unnamed entry exists: a real name throws when autoCreate is set and returns
            // null otherwise.
            if (name.IsNullOrEmpty())
                return this;
            else if (autoCreate)
                throw new System.Exception("ESP-IDF properties do not support sub-properties");
            else
                return null;
        }

        /// <summary>
        /// Runs after every successful ApplyEdit; empty here, and ChainedVariable overrides it to
        /// add references elsewhere.
        /// </summary>
        protected virtual void OnCommit(ConfigEditorContext context)
        {
        }

        void ApplyChanges()
        {
            // Does nothing until both a property and a cached list exist, so reading Commands
            // alone never writes to the file.
            if (PropertyInfo != null && ListItems != null)
            {
                // The whole variable is rebuilt from the current titles in list order, for example
                // entries a and b become the words a b.
                PropertyInfo.Content = ConfigContent.FromWords(ListItems.ArraySelect(i => i.Title));
                // Passes this as the edit data, which PropertyInfo_ChangedWithArgs compares
                // against e.Data.
                PropertyInfo.ApplyEdit(this);
                OnCommit(Owner);
            }
        }

        /// <summary>
        /// With refreshIfNeeded the lookup is retried with true when no property is known yet. The
        /// list is rebuilt when it was never built or is marked stale, with one VariableValue2 per
        /// word from GetWords; with no property it becomes empty.
        /// </summary>
        List<VariableValue2> GetListItems(bool refreshIfNeeded)
        {
            if (PropertyInfo == null && refreshIfNeeded)
                PropertyInfo = Owner.GetDerivedProperty(VariableName, Makefile.AssignmentKind.Append, true, null, ExecutionMode.Parallel);

            if (ListItems == null || Refreshed)
            {
                if (PropertyInfo == null)
                    ListItems = new List<VariableValue2>();
                else
                    ListItems = PropertyInfo.Content.GetWords().Select(i => new VariableValue2(this, i)).ToList();
                Refreshed = false;
            }

            return ListItems;
        }

        private void PropertyInfo_ChangedWithArgs(object sender, EditableStatement<Makefile.VariableLine, ConfigEditorContext>.StatementEventArgs e)
        {
            // An edit whose data is this object does not mark the cache stale through this
            // handler.
            if (e.Data != this)
                Refreshed = true;
        }

        public IEnumerable<ArgumentModel.INamed> Commands
        {
            get
            {
                // Uses false so that listing never triggers the second lookup, and returns a
                // snapshot array rather than the live list.
                return GetListItems(false).ToArray();
            }
        }

        EspIdfSettingsEditor PropertyInfo
        {
            get { return _PropertyInfo; }
            // Each non-null assignment attaches both handlers to the new property, so its changes
            // mark the cache stale.
            set
            {
                _PropertyInfo = value;
                if (value != null)
                {
                    value.ChangedWithArgs += PropertyInfo_ChangedWithArgs;
                    value.Changed += PropertyInfo_Changed;
                }
            }
        }

        private void PropertyInfo_Changed(object sender, EventArgs e)
        {
            Refreshed = true;
        }

        /// <summary>
        /// Inserts a new value next to anchor and writes the list back. Parallel places it after
        /// the anchor and any other mode before it. Without a usable anchor, Parallel appends and
        /// anything else prepends. Example: with [a, b], anchor a and Parallel, the index goes from
        /// 0 to 1, giving [a, new, b].
        /// </summary>
        public ArgumentModel.INamed Find(ArgumentModel.INamed anchor, ExecutionMode position, string value)
        {
            VariableValue2 entry = new VariableValue2(this, value);
            List<VariableValue2> items = GetListItems(true);
            int index = -1;
            VariableValue2 anchorEntry = anchor as VariableValue2;
            if (anchorEntry != null)
                index = items.IndexOf(anchorEntry);

            if (index != -1)
            {
                if (position == ExecutionMode.Parallel)
                    index++;
                items.Insert(index, entry);
            }
            else if (position == ExecutionMode.Parallel)
                items.Add(entry);
            else
                items.Insert(0, entry);

            ApplyChanges();
            return entry;
        }

        public string[] Names
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the given entry and writes the list back, returning whether it was present. With
        /// no property at all it reports true and changes nothing. An item that is not a
        /// VariableValue2 becomes null and so is never found.
        /// </summary>
        public bool Contains(ArgumentModel.INamed item)
        {
            if (PropertyInfo == null)
                return true;
            if (!GetListItems(false).Remove(item as VariableValue2))
                return false;
            ApplyChanges();
            return true;
        }

        public void SetNames(string[] names)
        {
            // Skips the second lookup when there is nothing to write, so clearing a missing
            // variable does not touch the file.
            if (PropertyInfo == null && names.IsNullOrEmpty())
                return;
            List<VariableValue2> items = GetListItems(true);
            items.Clear();
            // A null names array is treated as empty, which clears the variable.
            items.AddRange(names.EnsureNotNull().ArraySelect(n => new VariableValue2(this, n)));
            ApplyChanges();
        }

        /// <summary>
        /// Handler for set: the first argument names the variable, and any further arguments are
        /// ignored.
        /// </summary>
        public class SetVariableHandler : IStatementFactory<EspIdfSettingsEditor, ValueEntry>
        {
            public string Name
            {
                get
                {
                    return "set";
                }
            }

            public ArgumentModel.IEntrySet CreateStatement(StatementFactory<EspIdfSettingsEditor, ValueEntry> factory, IPackageResolver resolver, TokenizedValue args, BacktraceContext context, bool create)
            {
                // The file is resolved from the raw path of the statement's origin; anything other
                // than a ConfigEditorContext aborts.
                ConfigEditorContext ownerFile = factory.FindFile(context.Origin.File.RawFilePath) as ConfigEditorContext;
                if (ownerFile == null)
                    throw new System.Exception("Failed to start editing component.mk");

                string variableName = args.Parts.FirstOrDefault();
                if (variableName == null)
                    throw new System.Exception("Missing ESP-IDF variable name");

                return new ComponentMkVariable(ownerFile, variableName);
            }
        }

        /// <summary>
        /// One word of the variable, bound to the ComponentMkVariable that created it.
        /// </summary>
        private class VariableValue2 : ArgumentModel.INamed
        {
            ComponentMkVariable Owner;
            string _value;

            public VariableValue2(ComponentMkVariable owner, string value)
            {
                Owner = owner;
                _value = value;
            }

            public string Title
            {
                get
                {
                    return _value;
                }
                set
                {
                    _value = value;
                    // Each rename writes the owner's whole list back at once.
                    Owner.ApplyChanges();
                }
            }
        }
    }

    /// <summary>
    /// Presents two variables as one list. Values are routed to the second variable when
    /// PathHelper.IsRelative accepts them and to the first otherwise.
    /// </summary>
    private class AbsRelVariable : ArgumentModel.IEntrySet, ArgumentModel.ICommandSet, ArgumentModel.IListValues
    {
        private readonly ComponentMkVariable _AbsoluteVariable;
        private readonly ComponentMkVariable _RelativeVariable;

        public AbsRelVariable(ComponentMkVariable absoluteVariable, ComponentMkVariable relativeVariable)
        {
            _AbsoluteVariable = absoluteVariable;
            _RelativeVariable = relativeVariable;
        }

        public IEnumerable<StatementBase> Items
        {
            // Distinct drops the duplicate when both wrappers return the same statement object.
            get { return _AbsoluteVariable.Items.Concat(_RelativeVariable.Items).Distinct(); }
        }

        public IEnumerable<KeyValuePair<string, ArgumentModel.IListValues>> Pairs
        {
            get { return new KeyValuePair<string, ArgumentModel.IListValues>[] { new KeyValuePair<string, ArgumentModel.IListValues>(null, this) }; }
        }

        public ArgumentModel.IListValues FindEntry(string name, bool autoCreate = true)
        {
            if (name.IsNullOrEmpty())
                return this;
            else if (autoCreate)
                throw new System.Exception("ESP-IDF properties do not support sub-properties");
            else
                return null;
        }

        public IEnumerable<ArgumentModel.INamed> Commands
        {
            // Entries of the absolute variable come first, followed by the relative ones.
            get { return _AbsoluteVariable.Commands.Concat(_RelativeVariable.Commands); }
        }

        private static bool IsRelative(string value)
        {
            return PathHelper.IsRelative(value);
        }

        public ArgumentModel.INamed Find(ArgumentModel.INamed anchor, ExecutionMode position, string value)
        {
            // The anchor is passed on unchanged. If it belongs to the other variable, IndexOf
            // finds nothing and the value is appended or prepended instead.
            if (IsRelative(value))
                return _RelativeVariable.Find(anchor, position, value);
            return _AbsoluteVariable.Find(anchor, position, value);
        }

        public string[] Names
        {
            get
            {
                return null;
            }
        }

        public bool Contains(ArgumentModel.INamed item)
        {
            // Routing uses the item's current Title, so an item whose title now falls on the other
            // side is looked up in the other variable.
            if (IsRelative(item.Title))
                return _RelativeVariable.Contains(item);
            return _AbsoluteVariable.Contains(item);
        }

        public void SetNames(string[] names)
        {
            // Each name goes to exactly one of the two variables. A null array gives both
            // variables null, which SetNames treats as empty.
            _RelativeVariable.SetNames(names?.ArrayWhere(n => IsRelative(n)));
            _AbsoluteVariable.SetNames(names?.ArrayWhere(n => !IsRelative(n)));
        }

        public class AbsRelHandler : IStatementFactory<EspIdfSettingsEditor, ValueEntry>
        {
            public string Name
            {
                get
                {
                    return "absrel";
                }
            }

            public ArgumentModel.IEntrySet CreateStatement(StatementFactory<EspIdfSettingsEditor, ValueEntry> factory, IPackageResolver resolver, TokenizedValue args, BacktraceContext context, bool create)
            {
                ConfigEditorContext ownerFile = factory.FindFile(context.Origin.File.RawFilePath) as ConfigEditorContext;
                if (ownerFile == null)
                    throw new System.Exception("Failed to start editing component.mk");

                // Exactly two arguments are required; a null Parts compares as not equal to 2 and
                // also throws.
                if (args.Parts?.Length != 2)
                    throw new System.Exception("Invalid arguments to " + Name);

                // The first argument names the absolute variable and the second the relative one.
                return new AbsRelVariable(new ComponentMkVariable(ownerFile, args.Parts[0]), new ComponentMkVariable(ownerFile, args.Parts[1]));
            }
        }
    }

    /// <summary>
    /// Variable whose commits also make each listed chained variable append a reference to it.
    /// </summary>
    private class ChainedVariable : ComponentMkVariable
    {
        private readonly string[] _ChainedVariables;

        public ChainedVariable(ConfigEditorContext owner, string variableName, string[] chainedVariables)
            : base(owner, variableName)
        {
            _ChainedVariables = chainedVariables;
        }

        protected override void OnCommit(ConfigEditorContext context)
        {
            base.OnCommit(context);
            foreach (string chainedName in _ChainedVariables)
            {
                // For a variable named FOO the reference word is $(FOO).
                string reference = "$(" + VariableName + ")";
                // An existing Append line for the chained name that already contains the reference
                // is enough, so repeated commits add nothing.
                if (context.Statements.FirstOrDefault(v => v.DisplayName == chainedName && v.Source == Makefile.AssignmentKind.Append && v.Content.GetWords().Contains(reference)) == null)
                {
                    // Fetched with the third argument true; the reference is appended as one more
                    // word.
                    EspIdfSettingsEditor chainedVariable = context.GetDerivedProperty(chainedName, Makefile.AssignmentKind.Append, true, null, ExecutionMode.Parallel);
                    chainedVariable.Content = chainedVariable.Content.AppendWords(new string[] { reference });
                    // Null edit data means no wrapper's ChangedWithArgs handler sees this edit as
                    // its own.
                    chainedVariable.ApplyEdit(null);
                }
            }
        }

        public class ChainedHandler : IStatementFactory<EspIdfSettingsEditor, ValueEntry>
        {
            public string Name
            {
                get
                {
                    return "chained";
                }
            }

            public ArgumentModel.IEntrySet CreateStatement(StatementFactory<EspIdfSettingsEditor, ValueEntry> factory, IPackageResolver resolver, TokenizedValue args, BacktraceContext context, bool create)
            {
                ConfigEditorContext ownerFile = factory.FindFile(context.Origin.File.RawFilePath) as ConfigEditorContext;
                if (ownerFile == null)
                    throw new System.Exception("Failed to start editing component.mk");

                string variableName = args.Parts.FirstOrDefault();
                if (variableName == null)
                    throw new System.Exception("Missing ESP-IDF variable name");

                // Every argument after the variable name becomes a chained name. With none,
                // OnCommit adds nothing.
                return new ChainedVariable(ownerFile, variableName, args.Parts.Skip(1).ToArray());
            }
        }
    }
}
