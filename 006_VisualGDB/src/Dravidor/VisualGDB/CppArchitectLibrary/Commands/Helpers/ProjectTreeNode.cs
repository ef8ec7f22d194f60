/*
 * Acts as the project's root node in the tree and its command handler. Its label and path come
 * from the project file path, and it keeps an observable child collection that callers fill.
 * Commands pass through it. The Properties action is answered here and opens the project's
 * configuration. Every other command goes to the wrapped handler, and it only runs when that
 * handler reports it as enabled. Nested base classes give placeholder nodes for loading and failed
 * loads. These nodes are disabled, have no children and return fixed labels and stub paths.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using MeldeTia.Tools;

namespace Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers
{
    internal class ProjectTreeNode : ISessionState, IProjectNode2, CommandHandlerBase
    {
        public event LogMessageHandler StateChanged;
        protected readonly ProjectBase project;
        protected readonly CommandHandlerBase handler;
        /// <summary>
        /// The collection is created once and returned by Items, so views bound to it see items
        /// added or removed later.
        /// </summary>
        readonly ObservableCollection<IProjectNode2> items = new ObservableCollection<IProjectNode2>();

        public ProjectTreeNode(ProjectBase project, CommandHandlerBase handler)
        {
            this.project = project;
            this.handler = handler;
        }

        protected void RaiseChanged(string message)
        {
            this.StateChanged?.Invoke(this, message);
        }

        #region IProjectNode2 members

        public object Tag { get; set; }

        public string Label
        {
            // The label is the project file name without its extension. For example,
            // C:\p\Demo.proj shows as Demo.
            get { return Path.GetFileNameWithoutExtension(this.Parent.Path); }
        }

        public SourcedPath Parent
        {
            // A new SourcedPath is built on each read from the project's current file path.
            get { return new SourcedPath(this.project.ProjectFilePath); }
        }

        public ItemCategory Source
        {
            get { return ItemCategory.Project; }
        }

        public ObservableCollection<IProjectNode2> Items
        {
            get { return this.items; }
        }

        /// <summary>
        /// The root node always reports metadata 0; subclasses may override it.
        /// </summary>
        public virtual OptionalInt Metadata
        {
            get { return OptionalInt.FromInt(0); }
        }

        public bool IsEnabled
        {
            get { return true; }
        }

        public CommandHandlerBase Context
        {
            // The node returns itself as its command context, so tree commands come back through
            // QueryCommandState and HandleCommand below.
            get { return this; }
        }

        public object Data
        {
            get { return null; }
        }

        public bool IsRunning
        {
            get { return false; }
        }

        public Decoration Toolchain
        {
            get { return null; }
        }

        public BrowseObjectBase Validate()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// ActionValue.Properties is always allowed on the project node; other commands go to the wrapped
        /// handler.
        /// </summary>
        public bool? QueryCommandState(object command)
        {
            // A true result for Properties is returned without asking the handler, so this command
            // stays available even when the handler would disable it.
            if (command is ActionValue)
            {
                var ac = (ActionValue)command;
                    if (ac == ActionValue.Properties)
                        return true;
            }

            return this.handler.QueryCommandState(command);
        }

        public void HandleCommand(CommandContext context, object command)
        {
            if (command is ActionValue)
            {
                var ac = (ActionValue)command;
                    if (ac == ActionValue.Properties)
                    {
                        // Properties is handled entirely here. It opens the project configuration
                        // and returns before the handler is consulted.
                        this.project.ConfigureInternal(null, false);
                        return;
                }
            }

            // Only an explicit true from the handler runs the command. Null and false both leave
            // it unhandled.
            if (this.handler.QueryCommandState(command) == true)
                this.handler.HandleCommand(context, command);
        }

        public bool Validate2()
        {
            return false;
        }

        /// <summary>
        /// Placeholder shown while content loads. It is disabled, has a null Items collection and a
        /// stub path, and subclasses supply its metadata and Validate2 behaviour.
        /// </summary>
        protected abstract class LoadingNodeBase : ISessionState, IProjectNode2
        {
            public abstract OptionalInt Metadata { get; }

            public LoadingNodeBase(CommandHandlerBase handler)
            {
                this.Context = handler;
            }

            public object Tag { get; set; }

            public string Label
            {
                get { return "Loading..."; }
            }

            public SourcedPath Parent
            {
                // The stub path gives the placeholder a distinct path string instead of a real
                // file location.
                get { return new SourcedPath("stub://loading", PathKind.Default); }
            }

            public ItemCategory Source
            {
                get { return ItemCategory.General; }
            }

            public ObservableCollection<IProjectNode2> Items
            {
                get { return null; }
            }

            public abstract bool Validate2();

            public event LogMessageHandler StateChanged;

            public BrowseObjectBase Validate()
            {
                return null;
            }

            public bool IsEnabled
            {
                get { return false; }
            }

            public CommandHandlerBase Context { get; private set; }

            public bool IsRunning
            {
                get { return false; }
            }

            public Decoration Toolchain
            {
                get { return null; }
            }
        }

        /// <summary>
        /// Placeholder shown after a failed load. It shows a message as its label, and activating
        /// it through Validate2 opens the project browser.
        /// </summary>
        internal abstract class ErrorNodeBase : ISessionState, IProjectNode2
        {
            private readonly string message;

            public ErrorNodeBase(CommandHandlerBase handler, string message = null)
            {
                this.Context = handler;
                // With no message given, the label falls back to a prompt telling the user to
                // double-click for details.
                this.message = message ?? "Load failed. Double-click for details.";
            }

            public object Tag { get; set; }

            public string Label
            {
                get { return message; }
            }

            public SourcedPath Parent
            {
                get { return new SourcedPath("stub://error", PathKind.Default); }
            }

            public ItemCategory Source
            {
                get { return ItemCategory.General; }
            }

            public ObservableCollection<IProjectNode2> Items
            {
                get { return null; }
            }

            /// <summary>
            /// The default action opens the project browser and reports the activation as handled;
            /// subclasses may override it.
            /// </summary>
            public virtual bool Validate2()
            {
                HostHelpers.AppServices.ProjectRegistry.ShowProjectBrowser();
                return true;
            }

            public event LogMessageHandler StateChanged;

            public BrowseObjectBase Validate()
            {
                return null;
            }

            public bool IsEnabled
            {
                get { return false; }
            }

            public CommandHandlerBase Context { get; private set; }

            public bool IsRunning
            {
                get { return false; }
            }

            public Decoration Toolchain
            {
                get { return null; }
            }

            public abstract OptionalInt Metadata { get; }
        }
    }
}
