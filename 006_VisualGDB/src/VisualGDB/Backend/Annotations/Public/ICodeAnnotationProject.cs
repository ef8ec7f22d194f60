/*
 * Gives a plugin the project's path, primary output, object file directory and symbol dependency
 * database.
 */
namespace VisualGDB.Backend.Annotations.Public
{
	public interface ICodeAnnotationProject
	{
		string FullPath { get; }
		string PrimaryOutput { get; }
		string ObjectFileDirectory { get; }
		ISymbolReferenceDatabase SymbolDependencies { get; }
	}
}
