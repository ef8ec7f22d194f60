/*
 * Checks how LoadedDebugMethod reads back a saved configuration node. A saved key/value property
 * list returns as an equal Dictionary<string, string>, a null node returns null, and a node
 * serialized from another type is refused with an InvalidOperationException or a subclass of it.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDBProjectHelpers;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class DebugMethodConfigurationTests
    {
        [Fact]
        public void SavedKeyValueListComesBackAsDictionaryAndUnknownTypeIsRefused()
        {
            // The method description carries only an ID, with no configuration type of its own.
            var method = new LoadedBSP.LoadedDebugMethod { Method = new DebugMethod { ID = "custom" } };
            var values = new Dictionary<string, string> { { "GDBStubPort", "2331" }, { "GDBStubEXE", "stub.exe" } };
            var saved = XmlTools.SaveObjectToNode(PropertyDictionary.MakePropertyDictionary(values), "Configuration", false);

            var loaded = Assert.IsType<Dictionary<string, string>>(method.LoadConfigurationObject(saved));
            Assert.Equal(values, loaded);
            Assert.Null(method.LoadConfigurationObject(null));

            var typed = XmlTools.SaveObjectToNode(new KeilExtension { CPUType = "Cortex-M4" }, "Configuration");
            Assert.ThrowsAny<InvalidOperationException>(() => method.LoadConfigurationObject(typed));
        }
    }
}
