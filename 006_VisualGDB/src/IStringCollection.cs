/*
 * Enumerable sequence of strings that can also be read by index.
 */
using System.Collections;
using System.Collections.Generic;

public interface IStringCollection : IEnumerable<string>, IEnumerable
{
    string this[int index] { get; }
}
