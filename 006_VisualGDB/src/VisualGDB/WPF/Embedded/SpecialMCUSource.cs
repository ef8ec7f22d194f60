/*
 * Pairs a reconfigurable project importer with a callback that builds its configuration
 * dictionary. Configuration stays null until ResolveConfiguration runs the callback on the
 * importer.
 */
using System;
using System.Collections.Generic;

using BSPEngine;

namespace VisualGDB.WPF.Embedded
{
    public class SpecialMCUSource
    {
        public IReconfigurableProjectImporter Importer;
        public Dictionary<string, string> Configuration;
        public Func<IReconfigurableProjectImporter, Dictionary <string, string>> ConfigurationResolver;

        public SpecialMCUSource(IReconfigurableProjectImporter importer, Func<IReconfigurableProjectImporter, Dictionary<string, string>> configurationResolver)
        {
            this.Importer = importer;
            this.ConfigurationResolver = configurationResolver;
        }

        internal void ResolveConfiguration()
        {
            // Each call replaces Configuration with the callback's new result.
            // ConfigurationResolver must be non-null here, or the call throws.
            Configuration = ConfigurationResolver(Importer);
        }
    }
}
