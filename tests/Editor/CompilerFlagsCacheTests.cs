/*
 * Checks that CompilerFlagsCache.FilterFlags keeps a project's own -std flag when the language
 * service settings name no default C++ standard.
 */
using System.Runtime.Serialization;
using CppLanguageService;
using GalleRio.CppEngine;
using Xunit;

namespace Core.Tests.Editor
{
    public class CompilerFlagsCacheTests
    {
        [Fact]
        public void ProjectStandardStaysWithoutADefaultStandard()
        {
            // The service is made without running its constructor, and only its public Settings
            // field is filled in by reflection, so FilterFlags works from these settings alone.
            var service = (CppLanguageServiceObject)FormatterServices.GetUninitializedObject(typeof(CppLanguageServiceObject));
            var settings = new CppLanguageServiceSettings();
            settings.ErrorReporting.DefaultCXXStandard = "";
            typeof(CppLanguageServiceObject).GetField("Settings").SetValue(service, settings);

            var filters = new CFLAGSFilters(new string[0], new string[0], new string[0], null);
            var flags = new CompilerFlagsCache(service).FilterFlags(new CompilerFlagChunkForJalsaVio(new[] { "-std=c++17" }), false, filters);
            Assert.Contains("-std=c++17", flags.AllFlags);
        }
    }
}
