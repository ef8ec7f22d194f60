/// <summary>
/// Chooses a resolver from the target's runtime type, so each kind of target gets its own result
/// class. Modules get a SPIFFS partition resolver only when the context map holds the module's key.
/// A project node typed exactly "STATIC_LIBRARY" gets ProjectItem2, and anything unmatched goes to
/// the base resolver.
/// </summary>
internal class ResolverFactory : ResolverFactoryBase {
	public override BindResult Resolve(ProjectBase request, Target target) {
		// The cast through object throws InvalidCastException when request is not a
		// BindingContext.
		BindingContext context = (BindingContext)(object)request;
		var projectNode = target as ProjectNode;
		LibraryItem library;
		ProjectItem projectItem;
		FileItem file;
		ModuleItem module;
		if (projectNode == null) {
			library = target as LibraryItem;
			if (library != null) {
				return new LibraryItemResolver(context, library);
			}
			projectItem = target as ProjectItem;
			if (projectItem != null) {
				return new ProjectItemResolver(context, projectItem);
			}
			file = target as FileItem;
			if (file != null) {
				return context.o(file);
			}
			module = target as ModuleItem;
			if (module != null) {
				PathMap pathMap;
				// The null checks run first, so neither a missing key nor a missing map reaches
				// TryGetValue.
				if (module.j.d != null && context.y != null && context.y.d.TryGetValue(module.j.d, out pathMap)) {
					return new SpiffsPartitionItem(context, module);
				}
				return new PartitionItem(context, module, false);
			}
		} else if (projectNode.b.type == "STATIC_LIBRARY") {
			return new ProjectItem2(context, projectNode, false);
		}
		return base.Resolve(request, target);
	}
}
