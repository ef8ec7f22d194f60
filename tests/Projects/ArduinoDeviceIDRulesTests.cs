/*
 * Checks that ArduinoDeviceIDRules loaded from XML map an Arduino target and its build properties
 * to a device ID, trying the rules in order and taking the first match. A rule may need only its
 * target regex, or also a named property whose value must fit ParameterRegex. DeviceIDFormat
 * builds the ID from the groups of that match.
 */
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using Xunit;

namespace Core.Tests.Projects
{
    public class ArduinoDeviceIDRulesTests
    {
        const string Xml = @"<ArduinoDeviceIDRules><Rules>
  <Rule><TargetRegex>^arduino:avr:uno$</TargetRegex><DeviceIDFormat>ATmega328P</DeviceIDFormat></Rule>
  <Rule><TargetRegex>^STM32:stm32:.*$</TargetRegex><ParameterName>build.board</ParameterName><ParameterRegex>^(NUCLEO|DISCO)_([A-Z0-9]+)$</ParameterRegex><DeviceIDFormat>stm32{2}</DeviceIDFormat></Rule>
  <Rule><TargetRegex>^esp32:.*$</TargetRegex><ParameterName>build.mcu</ParameterName><ParameterRegex>^esp32</ParameterRegex></Rule>
</Rules></ArduinoDeviceIDRules>";

        /// <summary>
        /// Returns the first matching rule's device ID, "(matched)" when a rule matches but yields
        /// no ID, or null when no rule matches.
        /// </summary>
        static string FirstMatch(ArduinoDeviceIDRules rules, string target, Dictionary<string, string> props)
        {
            foreach (var rule in rules.Rules)
                if (rule.IsMatch(target, props, out var deviceID))
                    return deviceID ?? "(matched)";
            return null;
        }

        [Fact]
        public void BoardsAreMatchedToDeviceIDsByTheLoadedRules()
        {
            var rules = XmlTools.LoadObjectFromString<ArduinoDeviceIDRules>(Xml);
            var props = new Dictionary<string, string> { { "build.board", "NUCLEO_F401RE" }, { "build.mcu", "esp32s3" } };

            Assert.Equal("ATmega328P", FirstMatch(rules, "arduino:avr:uno", props));
            // NUCLEO_F401RE fits the STM32 rule's parameter regex, and group 2 is F401RE. The
            // format stm32{2} then yields STM32F401RE, which shows the result comes out
            // upper-cased.
            Assert.Equal("STM32F401RE", FirstMatch(rules, "STM32:stm32:Nucleo_64", props));
            // The esp32 rule has no DeviceIDFormat, so it matches with a null ID.
            Assert.Equal("(matched)", FirstMatch(rules, "esp32:esp32:dev", props));
        }

        [Fact]
        public void ATargetFailsWhenItsParameterIsMissingOrDoesNotFit()
        {
            var rules = XmlTools.LoadObjectFromString<ArduinoDeviceIDRules>(Xml);
            // Without build.board, or with a value the parameter regex rejects, the STM32 rule
            // fails and no later rule's target fits. arduino:avr:mega fits no target regex at all.
            Assert.Null(FirstMatch(rules, "STM32:stm32:Nucleo_64", new Dictionary<string, string>()));
            Assert.Null(FirstMatch(rules, "STM32:stm32:Nucleo_64", new Dictionary<string, string> { { "build.board", "BLUEPILL" } }));
            Assert.Null(FirstMatch(rules, "arduino:avr:mega", new Dictionary<string, string>()));
        }
    }
}
