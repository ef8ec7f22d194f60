/*
 * Turns a binary buffer into a dictionary of named Value objects, reading through one shared
 * offset that every RawBlock read advances, so the order of reads defines the format. The buffer
 * holds a table of file names, then named top-level values, each decoded recursively from a kind
 * byte by ReadValue, ReadEntries and CreateComposite. When asked, a second pass replaces reference
 * entries inside arrays and composites with the top-level values they name. ReadByNames runs this
 * with reference fixing on and returns values in the caller's name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public static class ObjectDeserializer
{
    public static Dictionary<string, Value> Deserialize(byte[] _Serialized, bool fixPointers)
    {
        // Each RawBlock read advances this offset past the bytes it consumed.
        int o = 0;
        int numUniqueFiles = RawBlock.ReadInt32(_Serialized, ref o);
        var uniqueFiles = new string[numUniqueFiles];
        // File entries carry their own index, so they may appear in any order; an index outside
        // the declared count throws.
        for (int i = 0; i < numUniqueFiles; i++)
        {
            var index = RawBlock.ReadInt32(_Serialized, ref o);
            var file = RawBlock.ReadString(_Serialized, ref o);
            if (index < 0 || index >= uniqueFiles.Length)
                throw new Exception("Invalid file index: " + i);
            uniqueFiles[index] = file;
        }

        var dict = new Dictionary<string, Value>();
        int count = RawBlock.ReadInt32(_Serialized, ref o);
        for (int i = 0; i < count; i++)
        {
            var name = RawBlock.ReadString(_Serialized, ref o);
            dict[name] = ReadValue(_Serialized, ref o, uniqueFiles);
        }

        // References can only be fixed after every top-level value is read, because a reference
        // may name a value that appears later in the buffer.
        if (fixPointers)
        {
            var processed = new HashSet<Value>();
            foreach (var v in dict.Values)
                ResolveReferences(v, dict, processed);
        }
        return dict;
    }

    static void ResolveReferences(Value value, Dictionary<string, Value> all, HashSet<Value> processed)
    {
        // Skipping values already visited keeps values that refer to each other from recursing
        // without end.
        if (processed.Contains(value))
            return;
        processed.Add(value);

        if (value is Value.ArrayValue arr)
        {
            for (int i = 0; i < arr.Items.Length; i++)
            {
                // In arrays a matching reference becomes reference.ExtendComposite(tgt) rather
                // than the target itself; text that names no top-level value is left as it is.
                if (arr.Items[i] is Value.EscapedStringValue reference && all.TryGetValue(reference.Text, out var tgt))
                    arr.Items[i] = reference.ExtendComposite(tgt);
                ResolveReferences(arr.Items[i], all, processed);
            }
        }
        else if (value is Value.CompositeValue composite)
        {
            // A snapshot of the fields is iterated so that assigning to composite inside the loop
            // doesn't change the collection being enumerated.
            foreach (var kv in composite.Fields.ToArray())
            {
                if (kv.Value is Value.EscapedStringValue reference && all.TryGetValue(reference.Text, out var tgt))
                    composite[kv.Key] = tgt;
                ResolveReferences(kv.Value, all, processed);
            }
        }
    }

    static Value ReadValue(byte[] buf, ref int ofs, string[] files)
    {
        // Kind bytes follow the order of ObjectKind; a kind with no case here, Null included,
        // throws.
        var kind = (ObjectKind)RawBlock.ReadByte(buf, ref ofs);
        switch (kind)
        {
            case ObjectKind.String:
                return new Value.StringValue(RawBlock.ReadString(buf, ref ofs));
            case ObjectKind.Reference:
                return new Value.EscapedStringValue(RawBlock.ReadString(buf, ref ofs));
            case ObjectKind.Integer:
                return new Value.IntegerValue(RawBlock.ReadInt32(buf, ref ofs));
            case ObjectKind.Symbol:
            case ObjectKind.SymbolWithIndex:
                return ReadSourceLocation(buf, ref ofs, kind == ObjectKind.SymbolWithIndex, files);
            case ObjectKind.Array:
                return new Value.ArrayValue(ReadEntries(buf, ref ofs, files).ArraySelect(_ => _.Value));
            case ObjectKind.Struct:
                // A struct is stored as a count of group names, those names, then its field
                // entries.
                int groupCount = RawBlock.ReadInt32(buf, ref ofs);
                var groups = new string[groupCount];
                for (int j = 0; j < groupCount; j++)
                    groups[j] = RawBlock.ReadString(buf, ref ofs);
                return CreateComposite(groups, ReadEntries(buf, ref ofs, files));
            default:
                throw new Exception("Unsupported object type: " + kind);
        }
    }

    static Value ReadSourceLocation(byte[] buf, ref int ofs, bool hasColumn, string[] files)
    {
        int ifile = RawBlock.ReadInt32(buf, ref ofs);
        int line = RawBlock.ReadInt32(buf, ref ofs);
        // Plain symbols carry no column and get -1; SymbolWithIndex stores a third integer.
        int column = hasColumn ? RawBlock.ReadInt32(buf, ref ofs) : -1;
        return new Value.SourceLocationValue(files.TryGet(ifile), line, column);
    }

    static Value.CompositeValue CreateComposite(string[] groups, KeyValuePair<string, Value>[] entries)
    {
        var result = new Value.CompositeValue(null, groups);
        foreach (var e in entries)
        {
            // The "$FQN" entry is not stored as a field; its parsed name is expanded into
            // QualifiedName, UniqueName and ShortName instead.
            if (e.Key == "$FQN")
            {
                var fqnstr = (e.Value as Value.StringValue)?.Text;
                if (fqnstr == null)
                    throw new Exception("Object FQN is not a string");
                var fqn = ScopeName.Parse(fqnstr);
                result["QualifiedName"] = new Value.StringValue(fqn.Format(ContextInfo.Namespace | ContextInfo.Type | ContextInfo.Member));
                result["UniqueName"] = new Value.StringValue(fqn.Format(ContextInfo.Unique));
                result["ShortName"] = new Value.StringValue(fqn.Format(ContextInfo.Short));
                // The short name becomes the composite's name only if none is set yet.
                if (result.Name == null)
                    result.Name = fqn.Format(ContextInfo.Short);
            }
            else
                result[e.Key] = e.Value;
        }
        return result;
    }

    static KeyValuePair<string, Value>[] ReadEntries(byte[] buf, ref int o, string[] files)
    {
        int count = RawBlock.ReadInt32(buf, ref o);
        var result = new KeyValuePair<string, Value>[count];
        for (int i = 0; i < count; i++)
        {
            var name = RawBlock.ReadString(buf, ref o);
            var val = ReadValue(buf, ref o, files);
            result[i] = new KeyValuePair<string, Value>(name, val);
        }
        return result;
    }

    public static Value[] ReadByNames(byte[] buf, string[] names)
    {
        var idxs = new Dictionary<string, int>();
        // A null name is keyed as "", and if a name repeats, only its last position receives the
        // value; positions whose names match no top-level value stay null.
        for (int i = 0; i < names.Length; i++)
            idxs[names[i] ?? ""] = i;
        var result = new Value[names.Length];
        foreach (var kv in Deserialize(buf, true))
        {
            if (idxs.TryGetValue(kv.Key, out var idx))
                result[idx] = kv.Value;
        }
        return result;
    }

    enum ObjectKind { Null, Integer, String, Symbol, SymbolWithIndex, Array, Struct, Reference }
}
