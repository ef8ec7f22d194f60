/*
 * Default resource keys under which FileSelector looks up its accessor, path transformer and
 * directory manager.
 */
namespace VelmeNex.WPF.FilesAndLists
{
	public static class ModelTransformerKeys
	{
		public static string DefaultFSAccessor
		{
			get;
		} = "com.dravidor.fsaccessor.default";
		public static string DefaultPathTransformer
		{
			get;
		} = "com.dravidor.pathtransformer.default";
		public static string PersistentDirectoriesManager
		{
			get;
		} = "com.dravidor.persistdirs.default";
	}
}
