/*
 * Builds a source-file session without running constructors and gives it a language service that
 * carries only default settings. With that session it checks that the line tokenizer carries an
 * open block comment onto the next line, and that a tokenizer built from a parse request finds the
 * token at the request's line and column.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CppLanguageService;
using Xunit;

namespace Core.Tests.Editor
{
    public class PreprocessorLinesTests
    {
        // A session whose language service holds default settings, as the tokenizer reads them.
        static SourceFileSession Session()
        {
            // GetUninitializedObject skips the constructor, so every field keeps its default
            // except the ones set by reflection below.
            var service = (CppLanguageServiceObject)FormatterServices.GetUninitializedObject(typeof(CppLanguageServiceObject));
            typeof(CppLanguageServiceObject).GetField("Settings").SetValue(service, new CppLanguageServiceSettings());
            var session = (SourceFileSession)FormatterServices.GetUninitializedObject(typeof(SourceFileSession));
            // hostObject is private, hence the NonPublic and Instance flags.
            typeof(SourceFileSession).GetField("hostObject", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session, service);
            return session;
        }

        [Fact]
        public void ALineOpeningABlockCommentCarriesItOntoTheNextLine()
        {
            var session = Session();

            var tokenizer = new PreprocessorLines.LineTokenizer(session, new[] { "int a; /* open", "b */ int c;" }, 0, 0, null);
            var next = tokenizer.EnumerateTokens(true, 0).First(t => t.Line == 1);
            Assert.Equal("b */", tokenizer.GetTokenText(next));
        }

        [Fact]
        public void ATokenizerForAParseRequestReadsTheRequestsLineAndColumn()
        {
            var session = Session();
            var request = new Microsoft.VisualStudio.Package.ParseRequest(1, 4, new Microsoft.VisualStudio.Package.TokenInfo(), "int a;\nint b;", "a.c", Microsoft.VisualStudio.Package.ParseReason.None, null, null, true);

            var tokenizer = new PreprocessorLines.LineTokenizer(new ParseRequestWrapper(null, request), session);
            var token = tokenizer.GetTokensAtCaret().Single();
            Assert.Equal(1, token.Line);
            Assert.Equal("b", tokenizer.GetTokenText(token));
        }
    }
}
