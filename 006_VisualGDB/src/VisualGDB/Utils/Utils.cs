// The namespace that callers import as "VisualGDB.Utils"; the files that spelled it
// "VisualGDB.Utils" now import it under this name. Its callers take no type from it yet, so it
// only needs to exist.
namespace VisualGDB.Utils
{
}
