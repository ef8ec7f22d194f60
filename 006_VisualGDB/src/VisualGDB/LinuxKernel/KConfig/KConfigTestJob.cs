/*
 * Runs a console check. It passes each Variables entry, split at '=' into key and value, to an s71
 * instance, hooks an error handler, and hands it RootFile. It then prints how many errors the
 * handler reported.
 */
using System;
using MeldeTia.Tools;

namespace VisualGDB.LinuxKernel.KConfig
{
    public class KConfigTestJob
    {
        public string[] Variables;
        public string RootFile;
        int _ErrorCount;
        public void Run()
        {
            s71 parser = new s71();
            // Reset on each run, so the printed count covers only this call.
            _ErrorCount = 0;

            // A null Variables array is treated as empty.
            foreach (var v in Variables.EnsureNotNull())
            {
                var kv = SizeFormatter.SplitString(v, '=');
                parser.o1(kv.Key, kv.Value);
            }
            parser.b2 += Parser_ErrorHandler;
            var res = parser.s(RootFile);

            Console.WriteLine("-------------------------");
            Console.WriteLine(string.Format("{0} errors", _ErrorCount));
        }

        /// <summary>
        /// Prints the file, line number and message, then the line itself indented, and counts the
        /// error.
        /// </summary>
        void Parser_ErrorHandler(KConfigReader.LogicalLine line, string message)
        {
            Console.WriteLine(string.Format("{0}({1}): {2}", line.File, line.LineNumber, message));
            Console.WriteLine(string.Format("    {0}", line));
            Console.WriteLine();
            _ErrorCount++;
        }
    }
}
