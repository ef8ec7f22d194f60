partial class ProjectContext4
{
	public abstract partial class DirectoryLocation
	{
		/// <summary>
		/// A remote folder whose copy sits in the build machine's remote directory cache.
		/// </summary>
		public class MappedPathInfo : ProjectContext4.DirectoryLocation
		{
			public readonly BuildHelpers.CacheEntry Cache;

			public readonly string LocalRoot;

			public readonly string RemoteRoot;

			public MappedPathInfo(BuildHelpers.CacheEntry cache, string localRoot, string remoteRoot)
			{
				this.Cache = cache;
				this.LocalRoot = localRoot;
				this.RemoteRoot = remoteRoot;
			}

			public override string RelativePath
			{
				get
				{
					return this.RemoteRoot;
				}
			}

			public override string FullPath
			{
				get
				{
					return this.LocalRoot;
				}
			}
		}
	}
}
