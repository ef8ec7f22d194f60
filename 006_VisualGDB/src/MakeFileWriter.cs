/*
 * Implements the toolchain session by writing straight to a makefile: toolchain and flag
 * definitions, variables and comment lines go out in call order, and Dispose closes the file.
 */
using BSPEngine;
using System;
using System.IO;

class MakeFileWriter : IToolchainSession, IDisposable
{
    StreamWriter writer;
    public MakeFileWriter(string path)
    {
        // Passing false overwrites any existing file, so each writer starts an empty makefile.
        this.writer = new StreamWriter(path, false);
    }

    public void Dispose()
    {
        this.writer.Dispose();
    }

    public void ApplyFlags(ToolFlags flags) => flags.WriteToMakeFile(this.writer, true);
    public void AddArguments(params string[] lines)
    {
        // An empty string gives a blank line, and any other text becomes a '#' comment line.
        foreach (var line in lines)
            if (line == "")
                this.writer.WriteLine();
            else
                this.writer.WriteLine("#" + line);
    }

    public void Finish()
    {

    }

    public void SetVariable(string name, string value)
    {
        // With ?= make keeps a value already set in the environment or on its command line.
        this.writer.WriteLine(name + " ?= " + value);
    }

    public void Activate(LoadedToolchain toolchain)
    {
        toolchain.WriteToMakeFile(this.writer);
    }

    public void RemoveEntry(string text)
    {
        this.writer.WriteLine(text);
    }

    public void Initialize()
    {
    }
}
