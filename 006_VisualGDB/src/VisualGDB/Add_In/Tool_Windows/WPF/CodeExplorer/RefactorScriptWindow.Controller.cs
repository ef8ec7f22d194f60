/*
 * Drives the refactor-script editor by holding the script and result text buffers and re-parsing
 * and evaluating the script after each edit while auto-rerun is on. Results go out through
 * ScriptCompleted and Errors. The context data is passed as the main generator's first argument.
 * Each further bool or string parameter gets an editable argument whose value lives in
 * _ArgumentValues across runs until another script is loaded. The input data is shown as a tree:
 * object nodes supply their children through a child provider, and array nodes build theirs at
 * once. Script files come from the context's script manager; selecting one reads it from disk and
 * runs it, and saving under a new path rescans the list and selects that file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.SmartTextEditors;
using GalleRio.CppEngine;
using SearchableComboBox = AlviVia.SearchableComboBox;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
    public partial class RefactorScriptWindow
    {
        /// <summary>
        /// View model for the window, passed as the host of the input node tree; the nested node,
        /// argument and script-file types all call back into it.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl, ISelectionHost
        {
            private readonly Dispatcher _Dispatcher;
            private readonly RefactorContext _Context;
            /// <summary>
            /// Current value per main-generator parameter name. A value is filled from the
            /// parameter's default the first time a run sees the name and overwritten by argument
            /// editors. It is cleared only in LoadScript, so editing the script body keeps values
            /// the user has entered.
            /// </summary>
            private Dictionary<string, Value> _ArgumentValues = new Dictionary<string, Value>();
            private EditableArgumentValue[] _Arguments;
            private IBasicCompletionSession _CompletionSession;
            private ErrorLog.ErrorEntry[] _Errors;
            private GridNode _SelectedNode;
            private ScriptFile[] _AllScripts;
            private ScriptFile _SelectedScript;
            private const string Extension = ".refscript";
            private bool _AutoRerun = true;
            public readonly EditableTextBuffer Script = new EditableTextBuffer();
            public readonly EditableTextBuffer Result = new EditableTextBuffer();

            /// <summary>
            /// Seeds the input tree from the context data. An array gives one root node per
            /// composite item and skips other items, a single composite gives one root, and any
            /// other value leaves the tree empty.
            /// </summary>
            public ControllerImpl(Dispatcher dispatcher, RefactorContext ctx)
            {
                _Dispatcher = dispatcher;
                _Context = ctx;
                InputNodes = new InputNodeTree(this);
                if (ctx.Data is Value.ArrayValue multi)
                {
                    foreach (var item in multi.Items.OfType<Value.CompositeValue>())
                    {
                        InputNodes.Nodes.Add(new InputObjectNode(this, item));
                    }
                }
                else if (ctx.Data is Value.CompositeValue singleObject)
                {
                    InputNodes.Nodes.Add(new InputObjectNode(this, singleObject));
                }
            }

            void LoadScript(string[] lines)
            {
                Script.RemoveLines(0, Script.LineCount);
                // Stray carriage returns are trimmed from each line and the lines are rejoined
                // with CRLF, so files with either line ending load the same way.
                Script.InsertText(new TextBuffer.TextPosition(0, 0), string.Join("\r\n", lines.ArraySelect(l => l.TrimEnd('\r'))), false);
                ScriptLoaded?.Invoke();
                // Cleared after the buffer is replaced and before the run, so the new script's
                // parameters start from their own defaults rather than values left by the previous
                // script.
                _ArgumentValues.Clear();
                // Runs once even when AutoRerun is off, so a freshly selected script always shows
                // output.
                RunScript();
            }

            public event Action ScriptLoaded;

            public bool AutoRerun
            {
                get { return _AutoRerun; }
                set
                {
                    _AutoRerun = value;
                    OnPropertyChanged(nameof(AutoRerun));
                    // Turning auto-rerun back on runs at once, so the output catches up with edits
                    // made while it was off.
                    if (value)
                        RunScript();
                }
            }

            public void OnScriptEdited()
            {
                if (SelectedScript != null)
                    SelectedScript.IsUnsaved = true;

                if (AutoRerun)
                    RunScript();
            }

            public EditableArgumentValue[] Arguments
            {
                get { return _Arguments; }
                private set { _Arguments = value; OnPropertyChanged(nameof(Arguments)); }
            }

            /// <summary>
            /// Called by the argument editors; it reruns even when AutoRerun is off, so changing an
            /// argument always refreshes the output.
            /// </summary>
            private void UpdateArgument(string name, Value value)
            {
                _ArgumentValues[name] = value;
                RunScript();
            }

            /// <summary>
            /// The shared error sink is cleared first, so Errors reflects only this run. If
            /// anything throws, the message is logged with an empty span and ScriptCompleted is not
            /// raised, which leaves the previous output and colouring on screen while Errors
            /// reports the failure.
            /// </summary>
            public void RunScript()
            {
                _ErrorSink.Clear();
                try
                {
                    var lines = GetScriptLines();
                    var parser = new GeneratorParser(lines, _ErrorSink, null);

                    // One slot per script line for the parser's diagnostics. A later event for the
                    // same line overwrites the earlier one, and events outside the script's lines
                    // are dropped. The handler must be attached before InvokeMainGenerator,
                    // because parsing happens inside that call.
                    var tokens = new DiagnosticEventArgs[lines.Length];
                    parser.Diagnostic += (s, e) =>
                        {
                            if (e.Line >= 0 && e.Line < tokens.Length)
                                tokens[e.Line] = e;
                        };

                    var output = InvokeMainGenerator(parser);

                    ScriptCompleted?.Invoke(this, new ScriptCompletedEventArgs
                    {
                        Output = output,
                        ScriptTokens = tokens,
                    });
                }
                catch (Exception ex)
                {
                    try
                    {
                        _ErrorSink.AddError(new SourceSpan(), ex.Message);
                    }
                    catch
                    {
                    }
                }

                // Succeeded is derived from this value, and the window's Ctrl+Enter shortcut only
                // acts when it is null.
                Errors = _ErrorSink.Errors.NullIfEmpty();
            }

            /// <summary>
            /// Also used by completion with a parser that carries a caret span, so a completion
            /// request refreshes Arguments and _ArgumentValues just like a normal run.
            /// </summary>
            private string InvokeMainGenerator(GeneratorParser parser)
            {
                var script = parser.ParseGenerators();
                var main = GeneratorParser.FindMainGenerator(script);
                var mainArgs = new List<EditableArgumentValue>();
                var args = new List<Value> { _Context.Data };
                var evaluator = new Evaluator(null, null);
                var autocomplete = new Scope2();

                // The first parameter receives the context data, so only the remaining ones become
                // user arguments. Parameters of any type other than bool or string are skipped
                // entirely: they get neither an editor nor an argument value.
                foreach (var arg in main.Parameters.Skip(1))
                {
                    var defaultVal = arg.DefaultValue;
                    if (arg.TypeName == "bool")
                    {
                        mainArgs.Add(new EditableArgumentValue.Bool(this, arg.Name));
                        // A bool with no default falls back to integer 0, and a string with no
                        // default falls back to the empty string.
                        defaultVal = defaultVal ?? new Expression.IntegerDefault { Value = 0 };
                    }
                    else if (arg.TypeName == "string")
                    {
                        mainArgs.Add(new EditableArgumentValue.String(this, arg.Name));
                        defaultVal = defaultVal ?? new Expression.StringDefault("");
                    }
                    else
                        continue;

                    var value = _ArgumentValues.GetOrDefault(arg.Name);
                    if (value == null)
                    {
                        // Defaults are evaluated with an evaluator that has no quote resolver or
                        // error sink. If evaluation yields null, integer 0 is stored even for a
                        // string parameter, which then reads as null in its editor. The stored
                        // value is reused by later runs instead of being re-evaluated.
                        value = (defaultVal?.Evaluate(evaluator, autocomplete)) ?? new Value.IntegerValue(0);
                        _ArgumentValues[arg.Name] = value;
                    }

                    args.Add(value);
                }

                // Editors are replaced only when the parameter names or their order change. For
                // example, editing a default value keeps the existing editors, while renaming a
                // parameter rebuilds all of them.
                if (Arguments == null || !(Arguments.Select(a => a.Name).SequenceEqual(mainArgs.Select(a => a.Name))))
                    Arguments = mainArgs.ToArray();

                // The real run uses the context's quote resolver and the shared error sink, and
                // its bindings are built from the parsed script.
                var rse = new Evaluator(_Context.QuoteResolver, _ErrorSink);
                rse.CallFunction(main, null, rse.BuildBindings(script), args.ToArray());
                return rse.GetOutput();
            }

            private string[] GetScriptLines()
            {
                var lines = new string[Script.LineCount];
                for (int i = 0; i < lines.Length; i++)
                    lines[i] = Script.GetLine(i);
                return lines;
            }

            /// <summary>
            /// Completion works by re-running the script with a throwaway error log and with the
            /// caret position passed to the parser; the offset used is one less than the editor
            /// column. Suggestions come only from an EvaluationException raised during that run. If
            /// the run completes normally or fails in another way, e.Suggestions is left as it was.
            /// </summary>
            public void GetCompletionSugestions(object sender, RefactorScriptEditor.GetCompletionSuggestionsEventArgs e)
            {
                try
                {
                    var lines = GetScriptLines();
                    var parser = new GeneratorParser(lines, new ErrorLog(), new SourceSpan { Line = e.Line, StartOffset = e.Col - 1 });
                    var output = InvokeMainGenerator(parser);
                }
                catch (Evaluator.EvaluationException ace)
                {
                    if (ace.Value == null)
                    {
                        // With no value at the caret, the variable names of the bindings in scope
                        // are offered; with a field-providing value, its field keys are offered.
                        e.Suggestions = ace.Bindings?.VariableNames.ArraySelect(v => new BasicCompletionSuggestion { RawValue = v, DisplayText = v });
                    }
                    else if (ace.Value is Value.IFieldProvider o)
                    {
                        e.Suggestions = o.Fields.ArraySelect(v => new BasicCompletionSuggestion { RawValue = v.Key, DisplayText = v.Key });
                    }
                    // Sorted case-insensitively by display text, with a missing display text
                    // sorting as empty.
                    e.Suggestions = e.Suggestions?.OrderBy(s => s.DisplayText?.ToUpper() ?? "").ToArray();
                }
                catch
                {
                }
            }

            public IBasicCompletionSession CompletionSession
            {
                get { return _CompletionSession; }
                private set
                {
                    _CompletionSession = value;
                    OnPropertyChanged(nameof(CompletionSession));
                }
            }

            public bool CanInsertResult => _Context.CodeInserter != null;

            public event EventHandler<ScriptCompletedEventArgs> ScriptCompleted;
            public ErrorLog.ErrorEntry[] Errors
            {
                get { return _Errors; }
                set { _Errors = value; OnPropertyChanged(nameof(Errors)); OnPropertyChanged(nameof(Succeeded)); }
            }

            public bool Succeeded => Errors == null;
            
            public InputNodeTree InputNodes { get; }

            public GridNode SelectedNode
            {
                get { return _SelectedNode; }
                set { _SelectedNode = value; OnPropertyChanged(nameof(SelectedNode)); OnPropertyChanged(nameof(SelectedNodeProperties)); }
            }

            /// <summary>
            /// Null for array nodes or when nothing is selected. The SelectedNode setter raises
            /// this property's change so the property grid refreshes.
            /// </summary>
            public SimpleProperty[] SelectedNodeProperties => (SelectedNode as InputObjectNode)?.Properties?.ToArray();

            public ScriptFile[] AllScripts
            {
                get { return _AllScripts; }
                set { _AllScripts = value; OnPropertyChanged(nameof(AllScripts)); }
            }

            public ScriptFile SelectedScript
            {
                get { return _SelectedScript; }
                set
                {
                    _SelectedScript = value;
                    OnPropertyChanged(nameof(SelectedScript));
                    // Selecting a script loads and runs it straight away without checking whether
                    // the previous one was unsaved. A read failure is shown to the user and leaves
                    // the buffer as it was.
                    if(value != null)
                    {
                        try
                        {
                            LoadScript(File.ReadAllLines(value.FullPath));
                        }
                        catch (Exception ex)
                        {
                            MessageDialogs.HandleException(ex);
                        }
                    }
                }
            }

            /// <summary>
            /// Rescans the entries, sorts them by path and rebuilds every ScriptFile, so all
            /// unsaved flags start cleared. With no file name, the entry holding the context's
            /// selected script is chosen; otherwise the entry whose path equals fn. If neither
            /// matches, the last script used when a window closed is tried, then the first entry,
            /// and the selection becomes null when the list is empty.
            /// </summary>
            void ReloadScripts(string fn)
            {
                AllScripts = _Context.ScriptManager.ScanEntries(true).Select(s => new ScriptFile(this, s)).OrderBy(s => s.FullPath).ToArray();
                var sel = _Context.SelectedScript;

                ScriptFile choice = null;

                if(fn == null && sel != null)
                {
                    choice = AllScripts.FirstOrDefault(s => s.ScriptFileObject == sel);
                }
                else
                {
                    choice = AllScripts.FirstOrDefault(s => s.FullPath == fn);
                }

                if(choice == null)
                {
                    choice = AllScripts.FirstOrDefault(s => s.FullPath == LastUsedKnownRefactorScriptName);
                }

                SelectedScript = choice ?? AllScripts.FirstOrDefault();
            }

            /// <summary>
            /// CanInsertResult exposes the same condition, so callers can check it before calling
            /// this.
            /// </summary>
            public void InsertScriptIntoCode(string text)
            {
                if (_Context.CodeInserter == null)
                    throw new Exception("Cannot automatically insert the generated code");
                _Context.CodeInserter.InsertText(text);
            }
            
            /// <summary>
            /// Shared by every run: RunScript clears it, parsing and evaluation fill it, and Errors
            /// is read from it.
            /// </summary>
            private readonly ErrorLog _ErrorSink = new ErrorLog();

            public void LoadScripts()
            {
                ReloadScripts(null);
            }

            /// <summary>
            /// Static, so it outlives a single window; the window sets it while closing, and
            /// ReloadScripts in the next window falls back to it.
            /// </summary>
            public static string LastUsedKnownRefactorScriptName;

            public class SimpleProperty
            {
                public SimpleProperty(string name, string value)
                {
                    Name = name;
                    Value = value;
                }

                public string Name { get; }
                public string Value { get; }
            }

            class InputObjectNode : GridNode
            {
                private ControllerImpl _ControllerImpl;
                private Value.CompositeValue _Item;
                private List<SimpleProperty> _Properties;

                /// <summary>
                /// Built on first access and then cached. It starts with a "[Tags]" entry listing
                /// the member names, then adds one entry per function-valued field, whose text is
                /// what printing that function writes to a fresh evaluator. Fields that fail to
                /// print are left out, and fields of other kinds appear only as child nodes. The
                /// list is sorted by name, ignoring case.
                /// </summary>
                public List<SimpleProperty> Properties
                {
                    get
                    {
                        if (_Properties == null)
                        {
                            _Properties = new List<SimpleProperty>();
                            _Properties.Add(new SimpleProperty("[Tags]", string.Join(", ", _Item.MemberNames ?? new string[0])));

                            foreach (var p in _Item.Fields)
                            {
                                if(p.Value is Value.ScriptFunctionValue)
                                {
                                    try
                                    {
                                        var eval = new Evaluator(_ControllerImpl._Context.QuoteResolver, null);
                                        p.Value.Print(eval, new SourceSpan());
                                        _Properties.Add(new SimpleProperty(p.Key, eval.GetOutput()));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            _Properties.Sort((a, b) => StringComparer.InvariantCultureIgnoreCase.Compare(a.Name, b.Name));
                        }
                        return _Properties;
                    }
                }

                public InputObjectNode(ControllerImpl controller, Value.CompositeValue item, string textOverride = null) : base(textOverride ?? item.Name)
                {
                    _ControllerImpl = controller;
                    _Item = item;
                    HasChildren = true;
                    ChildProvider = new ChildProvider(ProvideChildren);
                }

                /// <summary>
                /// A composite field becomes an object node titled by its key, and an array field
                /// becomes an array node titled by its key. Fields of other kinds get no child
                /// node.
                /// </summary>
                private void ProvideChildren(GridNode node)
                {
                    foreach (var sub in _Item.Fields)
                    {
                        if (sub.Value is Value.CompositeValue obj)
                        {
                            Nodes.Add(new InputObjectNode(_ControllerImpl, obj, sub.Key));
                        }
                        else if (sub.Value is Value.ArrayValue objs)
                        {
                            Nodes.Add(new InputArrayNode(_ControllerImpl, objs, sub.Key));
                        }
                    }
                }
            }

            class InputArrayNode : GridNode
            {
                private ControllerImpl _ControllerImpl;
                private Value.ArrayValue _Item;
                public readonly List<SimpleProperty> Properties = new List<SimpleProperty>();

                /// <summary>
                /// Children are built immediately. Composite items keep their own names, and nested
                /// arrays are labelled by their position. The index counts every item, including
                /// skipped ones, so for the items [number, array] the nested array is labelled
                /// "[1]".
                /// </summary>
                public InputArrayNode(ControllerImpl controller, Value.ArrayValue item, string text) : base(text)
                {
                    _ControllerImpl = controller;
                    _Item = item;
                    int index = -1;
                    foreach (var i in item.Items)
                    {
                        index++;
                        if (i is Value.CompositeValue obj)
                        {
                            Nodes.Add(new InputObjectNode(controller, obj));
                        }
                        else if (i is Value.ArrayValue objs)
                        {
                            Nodes.Add(new InputArrayNode(controller, objs, $"[{index}]"));
                        }
                    }

                }
            }

            /// <summary>
            /// Editors hold no value of their own: they read from and write to the controller's
            /// _ArgumentValues, so every write reruns the script.
            /// </summary>
            public abstract class EditableArgumentValue : NotifyPropertyChangedImpl
            {
                protected readonly ControllerImpl _Controller;

                public string Name { get; }
                public string Description { get; }

                protected EditableArgumentValue(ControllerImpl controller, string name, string description)
                {
                    Name = name;
                    Description = description;
                    _Controller = controller;
                }

                public override string ToString()
                {
                    return Description ?? Name;
                }

                public class Bool : EditableArgumentValue
                {
                    public Bool(ControllerImpl controller, string name, string description = null) : base(controller, name, description)
                    {
                    }

                    public bool IsChecked
                    {
                        // Bools are stored as integer values. Any nonzero integer reads as
                        // checked; a missing value or a value of another type reads as unchecked.
                        get { return _Controller._ArgumentValues.GetOrDefault(Name) is Value.IntegerValue v && v.Number != 0; }
                        set
                        {
                            _Controller.UpdateArgument(Name, new Value.IntegerValue(value ? 1 : 0));
                            OnPropertyChanged(nameof(IsChecked));
                        }
                    }
                }

                public class String : EditableArgumentValue
                {
                    public String(ControllerImpl controller, string name, string description = null) : base(controller, name, description)
                    {
                    }

                    public string Value
                    {
                        // A stored value that is not a string, such as the integer 0 fallback,
                        // reads as null.
                        get { return (_Controller._ArgumentValues.GetOrDefault(Name) as global::Value.StringValue)?.Text; }
                        set
                        {
                            // A null entry is stored as the empty string.
                            _Controller.UpdateArgument(Name, new global::Value.StringValue(value ?? ""));
                            OnPropertyChanged(nameof(Value));
                        }
                    }
                }
            }

            public class ScriptCompletedEventArgs : EventArgs
            {
                /// <summary>
                /// Holds one entry per script line; lines that got no diagnostic hold null.
                /// </summary>
                public DiagnosticEventArgs[] ScriptTokens;
                public string Output;
            }
            
            public class ScriptFile : NotifyPropertyChangedImpl
            {
                private readonly ControllerImpl _Controller;
                public readonly IErrorInfo ScriptFileObject;

                /// <summary>
                /// The path is the entry's Title. CanSave is false for entries marked fatal, which
                /// forces Save to prompt for a new path.
                /// </summary>
                public string FullPath => ScriptFileObject.Title;

                bool _IsUnsaved;

                public bool IsUnsaved
                {
                    get { return _IsUnsaved; }
                    // Name is notified too, because the displayed name carries the "*" unsaved
                    // marker.
                    set { _IsUnsaved = value; OnPropertyChanged(nameof(IsUnsaved)); OnPropertyChanged(nameof(Name)); }
                }

                public bool CanSave => !ScriptFileObject.IsFatal;

                public ScriptFile(ControllerImpl controller, IErrorInfo file)
                {
                    _Controller = controller;
                    ScriptFileObject = file;
                }

                public override string ToString()
                {
                    return PathUtils.GetFileName(FullPath);
                }

                public string Name
                {
                    get
                    {
                        var s = PathUtils.GetFileName(FullPath);
                        if (IsUnsaved)
                            s += "*";
                        return s;
                    }
                }

                /// <summary>
                /// Writes to the current path unless a save-as is requested or the entry cannot be
                /// saved. In that case a dialog opens in the script manager's primary directory,
                /// creating the directory if needed, and cancelling returns without writing. After
                /// writing to a different path, the scripts are rescanned and the new file is
                /// selected, which reloads it from disk and runs it again.
                /// </summary>
                public void Save(string text, bool saveAs)
                {
                    var fn = FullPath;
                    if (saveAs || !CanSave)
                    {
                        var dir = _Controller._Context.ScriptManager.PrimaryPath ?? throw new Exception("Unknown script dir");
                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        var dlg = new SaveFileDialog { InitialDirectory = dir, Title = "Save Refactor Script...", Filter = "RefactorScript files|*" + Extension};
                        if (dlg.ShowDialog() == true)
                            fn = dlg.FileName;
                        else
                            return;
                    }

                    File.WriteAllText(fn, text);
                    IsUnsaved = false;
                    if (fn != FullPath)
                        _Controller.ReloadScripts(fn);
                }
            }
        }
    }
}
