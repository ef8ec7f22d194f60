/*
 * Checks that XmlTools.SaveObjectToNode names the element as asked, writes each property as a
 * child element, and adds an xsi:type attribute holding the class name by default but not when the
 * third argument is false.
 */
using BSPEngine;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class XmlToolsTests
    {
        const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

        [Fact]
        public void ConfigurationNodeCarriesItsTypeOnlyWhenAsked()
        {
            var settings = new KeilExtension { CPUType = "Cortex-M4", EntryPoint = "Reset_Handler" };

            var typed = XmlTools.SaveObjectToNode(settings, "Configuration");
            Assert.Equal("Configuration", typed.Name);
            Assert.Equal("KeilExtension", typed.GetAttribute("type", XsiNamespace));

            var plain = XmlTools.SaveObjectToNode(settings, "Configuration", false);
            // GetAttribute gives an empty string for a missing attribute, so "" here means no type
            // was written.
            Assert.Equal("", plain.GetAttribute("type", XsiNamespace));
            Assert.Equal("Reset_Handler", plain["EntryPoint"].InnerText);
        }
    }
}
