/*
 * Writes a small SVD device description to a temporary file, parses it with
 * McuDefinitionLoader.ParseSVD and checks the register sets it returns. The name passed to
 * ParseSVD becomes MCUName, and the device's own name element does not. Each peripheral becomes
 * one register set, and each register address is the base address plus the register's offset.
 */
using System.IO;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class McuDefinitionLoaderTests
    {
        [Fact]
        public void SvdPeripheralsBecomeRegisterSetsWithFieldsAndDerivedCopies()
        {
            string svd = @"<device><name>TEST</name><size>32</size><peripherals>
  <peripheral><name>GPIOA</name><baseAddress>0x40020000</baseAddress><registers>
    <register><name>MODER</name><addressOffset>0x0</addressOffset><fields>
      <field><name>MODE0</name><bitOffset>0</bitOffset><bitWidth>2</bitWidth><enumeratedValues>
        <enumeratedValue><name>Input</name><value>0</value></enumeratedValue>
        <enumeratedValue><name>Output</name><value>1</value></enumeratedValue></enumeratedValues></field>
      <field><name>MODE1</name><bitRange>[3:2]</bitRange></field></fields></register>
    <register><name>IDR</name><addressOffset>0x10</addressOffset><access>read-only</access></register>
  </registers></peripheral>
  <peripheral derivedFrom=""GPIOA""><name>GPIOB</name><baseAddress>0x40020400</baseAddress></peripheral>
</peripherals></device>";
            // A random file name keeps parallel runs apart, and the finally block deletes the file
            // even when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".svd");
            File.WriteAllText(path, svd);
            try
            {
                var def = McuDefinitionLoader.ParseSVD(path, "Imported definition");
                Assert.Equal("Imported definition", def.MCUName);
                Assert.Equal(2, def.RegisterSets.Length);
                var moder = def.RegisterSets[0].Registers[0];
                Assert.Equal("0x40020000", moder.Address);
                // MODER gives no size of its own, so the 32 comes from the device-level size
                // element.
                Assert.Equal(32, moder.SizeInBits);
                Assert.Equal("Output", moder.SubRegisters[0].KnownValues[1].Name);
                // MODE1 has only bitRange [3:2], so FirstBit is the low end, 2, and the width is 3
                // - 2 + 1 = 2.
                Assert.Equal(2, moder.SubRegisters[1].FirstBit);
                Assert.Equal(2, moder.SubRegisters[1].SizeInBits);
                Assert.True(def.RegisterSets[0].Registers[1].ReadOnly);
                Assert.Equal("GPIOB", def.RegisterSets[1].UserFriendlyName);
                // GPIOB copies GPIOA's registers through derivedFrom, rebased on its own address,
                // so IDR lands at 0x40020400 + 0x10 = 0x40020410.
                Assert.Equal("0x40020410", def.RegisterSets[1].Registers[1].Address);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
