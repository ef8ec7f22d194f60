/*
 * Loads a binary command-line dump, or builds the same structure from an argument array, into
 * three shared tables: strings, command lines and grouped argument indices. Each CommandLine holds
 * a file index plus argument indexes. A non-negative index names a string, while a negative index
 * -k names a group at ArgumentIndices[k]: a count followed by that many string indices.
 * ResolveCommands splits a command into runs of plain strings and such groups, caching groups by
 * k. The Parse methods tokenize a text command line, optionally inlining @file contents, and wrap
 * the result as a one-command ResponseFile.
 */
using MeldeTia.Tools;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;


internal class ResponseFile
{
	private const string Magic = "XXCMDLINEDUMP\0";
	public readonly string[] StringTable;
	public readonly CommandLine[] CommandLines;
	public readonly int[] ArgumentIndices;
	public struct CommandLine
	{
		public ResponseFile Owner;
		public int FileIndex;
		public int[] ArgumentIndexes;
		public string GetArgument(int index)
		{
			if (index < 0 || index >= ArgumentIndexes.Length || Owner == null)
				return null;
			int strIndex = ArgumentIndexes[index];
			if (strIndex < 0 || strIndex >= Owner.StringTable.Length)
				return null;
			return Owner.StringTable[strIndex];
		}

		public IEnumerable<string> Arguments{ get { return EnumerateArguments(false); } }

		public bool IsValid
		{
			get { return Owner != null && ArgumentIndexes != null; }
		}

		public override string ToString()
		{
			return Owner.StringTable.TryGet(FileIndex) + " " + string.Join(" ", Arguments.ToArray());
		}

        /// <summary>
        /// Example: indexes [5, 6, -2, 7] give a plain set of strings 5 and 6, then the group at
        /// ArgumentIndices[2] (reused from the cache when present), then a plain set of string 7.
        /// firstString marks where the current plain run began.
        /// </summary>
        public IEnumerable<BuildGraph.CommandArgumentSet> ResolveCommands(Dictionary<int, BuildGraph.CommandArgumentSet> functionCache)
        {
            if (ArgumentIndexes.IsNullOrEmpty() || Owner == null)
                return new BuildGraph.CommandArgumentSet[0];
	        List<BuildGraph.CommandArgumentSet> result = new List<BuildGraph.CommandArgumentSet>();
            int firstString = 0;
	        for (int i = 0; i < ArgumentIndexes.Length; i++)
	        {
		        int strix = ArgumentIndexes[i];
                if (strix < 0)
                {
                    if (firstString < i)
                        result.Add(CommandLineToLocation(firstString, i - firstString));
                    result.Add(GetFunctionLocationCached(-strix, functionCache));
                    firstString = i + 1;
                }
	        }

	        if (firstString < ArgumentIndexes.Length)
                result.Add(CommandLineToLocation(firstString, ArgumentIndexes.Length - firstString));
	        return result.ToArray();
        }

        BuildGraph.CommandArgumentSet GetFunctionLocationCached(int ix, Dictionary<int, BuildGraph.CommandArgumentSet> functionCache)
        {
	        BuildGraph.CommandArgumentSet result;

            if (!functionCache.TryGetValue(ix, out result))
            {
	            // The entry at ix is the count, and the string indices follow it, so a count of 2
	            // reads entries ix+1 and ix+2.
	            int argCount = Owner.ArgumentIndices[ix];
	            string[] args = new string[argCount];
	            for (int i = 0; i < argCount; i++)
                    args[i] = Owner.StringTable[Owner.ArgumentIndices[ix + 1 + i]];
                functionCache[ix] = result = new BuildGraph.CommandArgumentSet(args, true);
            }
            return result;
        }

	    BuildGraph.CommandArgumentSet CommandLineToLocation(int offset, int length)
		{
            string[] parts = new string[length];
            for (int i = 0; i < length; i++)
                parts[i] = Owner.StringTable[ArgumentIndexes[offset + i]];

	        return new BuildGraph.CommandArgumentSet(parts, false);
		}

        public IEnumerable<string> EnumerateArguments(bool expandVariables)
        {
	        ResponseFile owner = Owner;
	        if (owner == null)
		        return new string[0];

	        return ArgumentIndexes.EnsureNotNull().SelectMany(i =>
	        {
		        if (i >= 0)
			        return new[] { owner.StringTable[i] };

		        int arg = owner.ArgumentIndices[-i];
		        // A group is inlined only when expandVariables is false; when it is true, a group
		        // contributes no strings.
		        if (!expandVariables)
		        {
			        var result = new List<string>();

			        for (int j = 0; j < arg; j++)
				        result.Add(owner.StringTable[owner.ArgumentIndices[-i + 1 + j]]);

			        return result.ToArray();
		        }
		        return new string[0];
	        });
        }
    }

	public ResponseFile(string path)
	{
		byte[] data = File.ReadAllBytes(path);
		byte[] magic = Encoding.UTF8.GetBytes(Magic);
		// The file must start with the UTF-8 bytes of Magic, including its trailing NUL; a file
		// shorter than that also fails this comparison.
		if(!magic.SequenceEqual(data.Take(magic.Length)))
			throw new Exception(path + " is corrupt or incomplete");
		
		int offset = magic.Length;
		Header hdr;
		hdr.Version = RawBlockReader.ReadInt32(data, ref offset);
		hdr.CommandLineCount = RawBlockReader.ReadInt32(data, ref offset);
		hdr.CommandAreaSize = RawBlockReader.ReadInt32(data, ref offset);
		hdr.ArgumentTableSize = RawBlockReader.ReadInt32(data, ref offset);
		hdr.Flags = RawBlockReader.ReadInt32(data, ref offset);
		hdr.StringTableSize = RawBlockReader.ReadInt32(data, ref offset);

		// Each table size is bounded by the file length, so a corrupt header fails here instead of
		// allocating an oversized array.
		if(hdr.CommandLineCount < 0 || hdr.CommandLineCount > data.Length)
			throw new Exception("Invalid command line table size in " + path);

		if (hdr.ArgumentTableSize < 0 || hdr.ArgumentTableSize > data.Length)
			throw new Exception("Invalid argument table size in " + path);

        if (hdr.StringTableSize < 0 || hdr.StringTableSize > data.Length)
            throw new Exception("Invalid string table size in " + path);

        CommandLines = new CommandLine[hdr.CommandLineCount];
		ArgumentIndices = new int[hdr.ArgumentTableSize];
		StringTable = new string[hdr.StringTableSize];

		int start = offset;

		for (int i = 0; i < hdr.CommandLineCount; i++)
		{
			// Each record is a word count followed by that many words: the file index, then cmdlen
			// - 1 argument indexes, which is why cmdlen must be at least 1.
			int cmdlen = RawBlockReader.ReadInt32(data, ref offset);
			if(cmdlen <= 0 || cmdlen > hdr.CommandAreaSize)
				throw new Exception("Invalid command line size in " + path);
			CommandLines[i].Owner = this;
			CommandLines[i].ArgumentIndexes = new int[cmdlen - 1];
			for (int j = 0; j < cmdlen; j++)
				if (j == 0)
					CommandLines[i].FileIndex = RawBlockReader.ReadInt32(data, ref offset);
				else
					CommandLines[i].ArgumentIndexes[j - 1] = RawBlockReader.ReadInt32(data, ref offset);
		}
		
		// CommandAreaSize counts every word in the area, length prefixes included. For example,
		// two records of length 3 make 8 words, so offset must have moved by exactly 8 * 4 = 32.
		if (offset - start != hdr.CommandAreaSize * 4)
			throw new Exception("Command line area corrupt in " + path);

		for (int i = 0; i < hdr.ArgumentTableSize; i++)
			ArgumentIndices[i] = RawBlockReader.ReadInt32(data, ref offset);

		for (int i = 0; i < hdr.StringTableSize; i++)
			StringTable[i] = RawBlockReader.ReadString(data, ref offset);

		// Any bytes left after the string table also make the file invalid.
		if(offset != data.Length)
			throw new Exception("Total size mismatch in " + path);
		
	}

    public ResponseFile(string[] args)
    {
        // args[0] becomes the file entry and each later element an argument, so {"gcc", "-c",
        // "a.c"} gives indexes [1, 2]; an empty array gives no arguments.
        int[] indices = new int[Math.Max(args.Length - 1, 0)];
        for (int i = 0; i < indices.Length; i++)
            indices[i] = i + 1;
		CommandLines = new CommandLine[]{ new CommandLine { Owner = this, ArgumentIndexes = indices, FileIndex = 0 } };
        StringTable = args;
        ArgumentIndices = new int[0];
    }

	struct Header
	{
        public int Version, CommandLineCount, CommandAreaSize, ArgumentTableSize, Flags, StringTableSize;
	}


    public static CommandLine ParseCommandLine(string commandLine)
    {
        // A null command line is treated as empty, and each token has its shell quoting removed
        // before it is stored.
        string[] parts = SizeFormatter.SplitCommandLine(commandLine ?? "").Select(UnquoteArgument).ToArray();
        return new ResponseFile(parts).CommandLines[0];
    }

    public static CommandLine ParseExpandingResponses(string commandLine, Func<string, string> loadFile)
    {
        List<string> tempResult = new List<string>();
        foreach (var p in SizeFormatter.SplitCommandLine(commandLine ?? ""))
        {
            string part = UnquoteArgument(p);
            // Only top-level tokens starting with @ are expanded; tokens read from the file are
            // added as they are, so an @ inside a response file is not followed.
            if (part.StartsWith("@"))
            {
                string fileContents = loadFile(part.Substring(1));
                // Line breaks become spaces, so a multi-line response file is split like one long
                // command line.
                fileContents = fileContents.Replace('\r', ' ');
                fileContents = fileContents.Replace('\n', ' ');

                foreach (var part2 in SizeFormatter.SplitCommandLine(fileContents))
                    tempResult.Add(UnquoteArgument(part2));
            }
            else
            {
                tempResult.Add(part);
            }
        }

        return new ResponseFile(tempResult.ToArray()).CommandLines[0];
    }

    static public string UnquoteArgument(string input)
    {
        // Undoes shell quoting: one pair of outer double quotes is stripped, then '\'' becomes '
        // and \" becomes ".
        string inner = input.Length >= 2 && input[0] == '"' && input[input.Length - 1] == '"' ? input.Substring(1, input.Length - 2) : input;
        return inner.Replace("'\\''", "'").Replace("\\\"", "\"");
    }
}
