public partial class SymbolResolver : SymbolSourceBase
{
	private abstract partial class SymbolResolverBase
	{
		public partial class ScopeSymbolResolver : SymbolResolverBase
		{
			readonly ResolverSymbols.SymbolScope scope;

			public override ResolverSymbols.SymbolResult Result => scope.Find(null, false);

			public ScopeSymbolResolver(ResolverContext context, ResolverSymbols.SymbolScope scope)
				: base(context)
			{
				this.scope = scope;
			}

			public ResolverSymbols.SymbolResult Lookup(string name)
			{
				// A null or empty name returns i.i when i is set. Other names search the scope
				// with the flag true, and a null scope gives null.
				if (string.IsNullOrEmpty(name) && i != null)
					return i.i;
				return scope?.Find(name, true);
			}
		}

		public class DerivedSymbolResolver : SymbolResolverBase
		{
			readonly ScopeSymbolResolver parent;
			readonly string name;

			/// <summary>
			/// Resolves through the parent's Lookup on every read without caching, so a null or
			/// empty name follows the parent's i.i path.
			/// </summary>
			public override ResolverSymbols.SymbolResult Result => parent.Lookup(name);

			public DerivedSymbolResolver(ResolverContext context, ScopeSymbolResolver parent, string name)
				: base(context)
			{
				this.parent = parent;
				this.name = name;
			}
		}
	}
}
