/*
 * Declares event data for rebasing a path in a given direction with a chosen accessor, plus fixed
 * string keys for looking up default services.
 */
using System;

namespace VelmeNex.WPF.FilesAndLists
{
    public class RebasePathEventArgs : EventArgs
    {
        public string Path;

        public RelativePathTransformDirection Direction;
        public IFSAccessor Accessor;
    }

    /// <summary>
    /// Getter-only auto-properties are set once at type initialization, so each key always returns
    /// the same literal.
    /// </summary>
    public static class ModelTransformerKeys
    {
        public static string DefaultFSAccessor { get; } = "com.dravidor.fsaccessor.default";

        public static string DefaultPathTransformer { get; } = "com.dravidor.pathtransformer.default";

        public static string PersistentDirectoriesManager { get; } = "com.dravidor.persistdirs.default";

        public static string DefaultCompletionProvider { get; } = "com.dravidor.completionprovider.default";
    }
}
