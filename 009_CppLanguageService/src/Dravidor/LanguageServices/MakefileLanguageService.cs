/*
 * Provides makefile support to the editor host. It creates the parser, the '#' comment info and
 * five classification styles once, in the constructor, and hands them out through read-only
 * properties. A new tokenizer is built on each request. Most other interface members return fixed
 * values or null, or do nothing. As a result, makefile buffers get completion, bracket pairs and
 * outlining from MakefileParser, but no code map backend, diagnostic image list or source-file
 * handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

namespace Dravidor.LanguageServices
{
    [Guid("8843B243-57DF-4E3D-866B-A60A7D3F6F4B")]
    public class MakefileLanguageService : ILanguageService, IDisposable
    {
        public const string _Name = "makefile";
        /// <summary>
        /// Of the three extension constants, FormatFilterList names only .mk and .mak.
        /// </summary>
        public const string Extension1 = ".Makefile";
        public const string Extension2 = ".mk";
        public const string Extension3 = ".mak";

        private readonly IParserProvider _Parser;
        private readonly LanguageInfo _Commenter;
        private readonly ClassificationStyle[] _ColorableItems;
        /// <summary>
        /// MakefileAuthoringScope reads this flag to decide whether completion text starts with
        /// '$'.
        /// </summary>
        public readonly bool IsVS2010OrOlder;

        public bool SupportsSecondaryParsingThread
        {
            get { return false; }
        }

        /// <summary>
        /// Returns no scope object. A using block over this null result is legal in C# and disposes
        /// nothing.
        /// </summary>
        public IDisposable SuppressTopLevelBarChanges()
        {
            return null;
        }

        public MakefileLanguageService(bool isVS2010OrOlder)
        {
            // The parser keeps a reference to this service and only reads IsVS2010OrOlder later,
            // during Parse, so the flag can be assigned after this line.
            _Parser = new MakefileParser(this);
            IsVS2010OrOlder = isVS2010OrOlder;
            _Commenter = new LanguageInfo { Description = "#", IsBuiltIn = true };
            // The array length comes from the Priority enum, but indexes 0 to 4 are filled below.
            // Priority therefore needs at least five values, or the constructor throws
            // IndexOutOfRangeException; any extra slots stay null.
            _ColorableItems = new ClassificationStyle[Enum.GetValues(typeof(Priority)).Length];
            _ColorableItems[0] = new ClassificationStyle("Identifier", ColorSlot.Slot23, ColorSlot.Slot24, null, null);
            _ColorableItems[1] = new ClassificationStyle("Keyword", ColorSlot.Slot15, ColorSlot.Slot01, null, null);
            _ColorableItems[2] = new ClassificationStyle("Comment", ColorSlot.Slot05, ColorSlot.Slot24, null, null);
            _ColorableItems[3] = new ClassificationStyle("String", ColorSlot.Slot04, ColorSlot.Slot01, null, null);
            _ColorableItems[4] = new ClassificationStyle("User Types", ColorSlot.Slot09, ColorSlot.Slot01, null, null);
        }

        public IParserProvider Parser
        {
            get { return _Parser; }
        }

        public LanguageInfo Commenter
        {
            get { return _Commenter; }
        }

        public ClassificationStyle[] ColorableItems
        {
            get { return _ColorableItems; }
        }

        /// <summary>
        /// Each call yields a new tokenizer, so the line cache held inside MakefileTokenizer2 is
        /// not shared between callers of this method.
        /// </summary>
        public ITokenizer GetTokenizer()
        {
            return new MakefileTokenizer2();
        }

        public string Name
        {
            get { return _Name; }
        }

        public string FormatFilterList
        {
            // Alternates display text and wildcard pattern, each separated by a newline.
            get { return "Makefile (*.mk)\n*.mk\nMakefile (*.mak)\n*.mak"; }
        }

        public void OnWrapperAttached(ILanguageWrapper wrapper)
        {
        }

        public ISourceFileHandler CreateSourceFileExtension(string filePath)
        {
            return null;
        }

        public void Dispose()
        {
        }

        public bool WatchFileSaveEvents
        {
            get { return false; }
        }

        public void LogEvent(string text)
        {
        }

        public bool SupportsExtendedCompletionInterfaces
        {
            get { return true; }
        }

        public void InsertCustomIconsToServiceImageList(ImageList imageList)
        {
        }

        public bool SupportAutoBracesAroundSelection
        {
            get { return false; }
        }

        public IDiagnosticImageList ImageListProvider
        {
            get { return null; }
        }

        public ICodeMapBackend CodeMapBackend
        {
            get { return null; }
        }

        public ReparseSettings AdaptiveReparseSettings
        {
            get { return default(ReparseSettings); }
        }

        public void OnSourceFileWithNoBackendActivated(IVsTextView textView, string fullPath)
        {
        }

        public bool ShouldCancelParse(ParseReasonWrapper reason)
        {
            return false;
        }

        public void ReportException(Exception ex)
        {
        }
    }
}
