/*
 * Builds and checks a code database for a kernel pack. The constructor stores an output directory,
 * a cached profile and an optional pack path expression. `Build` opens a reader over `CodeDB.auto`
 * under the output path and starts a lookup of the function name `printk`. It then polls that
 * lookup until it finishes and returns the database directory. `VerifyModuleCount` opens the pack
 * on its own and throws when the reported count is below one. Both go through `OpenReaderForPack`,
 * which configures each reader from the same profile.
 */
using System.IO;
using System;
using CppEngine;

internal class CodeDatabaseBuilder
{
    private readonly string OutputPath;
    private readonly CacheFile.CachedProfile PackerOptions;
    private readonly string PackPathExpression;

    public CodeDatabaseBuilder(string outputPath, CacheFile.CachedProfile options, string packPathExpression)
    {
        OutputPath = outputPath;
        PackerOptions = options;
        PackPathExpression = packPathExpression;
    }

    public void VerifyModuleCount()
    {
        // The pack name is the stored expression with `:256` appended, and no subdirectory is
        // passed.
        using(var pack = OpenReaderForPack(string.Format("pack:{0}:{1}", PackPathExpression, 256), null))
        {
            var moduleCount = pack.GetStatusCode();

            if (moduleCount < 1)
                throw new Exception("Code database contains too little modules: " + moduleCount);
        }
    }

    /// <summary>
    /// Creates a reader and feeds it the profile's argument table, string table and data block as
    /// index blobs. It initializes the reader before applying options, turns off background
    /// indexing, sets the worker count to zero, and then applies search paths from the tuning data.
    /// </summary>
    private SourceIndex OpenReaderForPack(string packName, string packSubdirectory)
    {
        using (var wr = new DatabaseBuilder())
        {
            var reader = wr.CreateReader(packName, PackerOptions.CompilerFlags, PackerOptions.CompilerFlags, packSubdirectory, null, false, false);
            reader.GetFileDependencies(new SourceIndex.IndexBlobs { Footer = PackerOptions.DataBlock.ArgumentTable, Body = PackerOptions.DataBlock.StringTable, Header = PackerOptions.DataBlock.Data });
            reader.Initialize();
            var x = GlobalOptions.Default;
            x.Flags &= ~ParseFlags.BackgroundIndexing;
            x.Threading.WorkerCount = 0;
            reader.ApplyOptions(x, true, false);
            var tuning = ClangEngineTuningInfo.Load(HostHelpers.UnnormalizedDataDirectory);
            reader.SetSearchPaths(tuning.SmartPointers, tuning.Allocators, tuning.Deallocators);
            return reader;
        }
    }

    public string Build(Action<string> progressReporter = null)
    {
        string packPathExpression;
        // With no expression set, the source root is `OutputPath\source`; for qualifier Q and
        // output `C:\out` this gives `pack:Q/=C:\out\source`. Otherwise qualifier Q and expression
        // E give `pack:Q/=E:2,7`.
        if (PackPathExpression == null)
            packPathExpression = "pack:" + PackerOptions.Context.RemoteQualifier + "/=" + OutputPath + "\\source";
        else
            packPathExpression = string.Format("pack:{0}/={1}:{2},{3}", PackerOptions.Context.RemoteQualifier, PackPathExpression, 2, 7);
        string packDBDir = Path.Combine(OutputPath, "CodeDB.auto");
        using (var pack = OpenReaderForPack(packDBDir, packPathExpression))
        {
            var runEnum = pack.StartSearch(Priority.Normal, new SourceIndex.LookupKey[] { new SourceIndex.LookupKey { Flags = QueryKind.FunctionName, Name = new SourceIndex.FileRef("printk") } }, default(SymbolReference));
            // The handler is attached after `StartSearch` returns, so only status changes raised
            // after this point are forwarded.
            if (progressReporter != null)
                pack.StatusChanged += (object s, ProgressItem e) => progressReporter(e.ToString());
            // Waits in one-second slices, copying the current progress into the console title
            // after each timeout, until the lookup completes.
            while (!runEnum.WaitForCompletion(1000))
            {
                Console.Title = runEnum.GetProgress().ToString();
            }
        }
        return packDBDir;
    }

}
