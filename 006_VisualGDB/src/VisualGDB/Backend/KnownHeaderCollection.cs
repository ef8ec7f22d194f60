/*
 * Describes known headers for deserialization: each entry pairs an include path with the names of
 * the symbols that header provides.
 */
using BSPEngine;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Wizard;
using VisualGDB.Backend.AdvancedProjectHelpers;
using System.Net.Sockets;
using ZalmeZa.Commands;
using MeldeTia.Tools;

namespace VisualGDB.Backend
{
    public class KnownHeaderCollection
    {
        public KnownHeader[] KnownHeaders;

        public struct ProvidedSymbol
        {
            public string Name;
        }

        public class KnownHeader
        {
            public string IncludePath;
            public ProvidedSymbol[] ProvidedSymbols;
        }
    }
}
