/*
 * Exposes a sequence of parsed build messages.
 */
using System.Collections.Generic;

public interface IItemSource
{
    IEnumerable<ParsedBuildMessage> Items
    {
        get;
    }
}
