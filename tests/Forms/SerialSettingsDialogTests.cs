/*
 * Checks SerialSettingsDialog. With manual settings the controls panel is enabled, and OK returns
 * the values as edited. Choosing the default option returns null settings. With no settings and no
 * port name, the default option is checked, the panel is disabled and the speed box shows 115200.
 * The speed label shows the highest throughput for the chosen character length.
 */
using System.IO.Ports;
using System.Windows.Forms;
using Xunit;
using static VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial;

namespace Core.Tests.Forms
{
    public class SerialSettingsDialogTests
    {
        /// <summary>
        /// Searches the child controls recursively by name and casts the first match. Indexing [0]
        /// throws when nothing has that name.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        [Fact]
        public void ManualSettingsComeBackFromTheDialog()
        {
            var current = new AdvancedSerialPortSettings { BaudRate = 57600, DataBits = 7, Parity = Parity.Even, StopBits = StopBits.Two, FlowControl = Handshake.RequestToSend };
            using (var dlg = new SerialSettingsDialog(current, "COM3"))
            {
                dlg.Show();
                Assert.True(Find<Panel>(dlg, "panel1").Enabled);
                // The test expects the parity items in Parity enum order, so index
                // (int)Parity.Mark comes back as Parity.Mark.
                Find<ComboBox>(dlg, "cbParity").SelectedIndex = (int)Parity.Mark;
                ((Button)dlg.AcceptButton).PerformClick();

                Assert.Equal(DialogResult.OK, dlg.DialogResult);
                var s = dlg.SelectedSettings;
                // Only parity was changed; the other four values come back as they were passed in.
                Assert.Equal(new object[] { 57600, 7, Parity.Mark, StopBits.Two, Handshake.RequestToSend }, new object[] { s.BaudRate, s.DataBits, s.Parity, s.StopBits, s.FlowControl });
            }
        }

        [Fact]
        public void DefaultChoiceComesBackAsNoSettings()
        {
            using (var dlg = new SerialSettingsDialog(new AdvancedSerialPortSettings(), "COM3"))
            {
                dlg.Show();
                Find<RadioButton>(dlg, "rbDefault").Checked = true;
                ((Button)dlg.AcceptButton).PerformClick();

                Assert.Equal(DialogResult.OK, dlg.DialogResult);
                Assert.Null(dlg.SelectedSettings);
            }
        }

        [Fact]
        public void WithoutSettingsOrPortNameTheDefaultChoiceIsShown()
        {
            using (var dlg = new SerialSettingsDialog(null, null))
            {
                dlg.Show();
                var rbDefault = Find<RadioButton>(dlg, "rbDefault");
                Assert.True(rbDefault.Checked);
                // With no port name the option text names no port.
                Assert.Equal("Use default settings for the selected COM port", rbDefault.Text);
                Assert.False(Find<Panel>(dlg, "panel1").Enabled);
                Assert.Equal("115200", Find<ComboBox>(dlg, "cbBitsPerSecond").Text);
                Assert.Null(dlg.SelectedSettings);
            }
        }

        /// <summary>
        /// The rate in half-bits per second is twice the baud, divided by the half-bits in one
        /// character. For example 9600 × 2 / 20 = 960 bytes/s, 230400 / 21 / 1024 ≈ 10.7 KB/s, and
        /// 24000000 / 22 / 1048576 ≈ 1.0 MB/s. A speed that is not a number shows "unknown".
        /// </summary>
        [Theory]
        [InlineData("9600", 3, 0, 1, "{0:f1} bytes/s", 960.0)]                   // 8N1: 20 half-bits a character
        [InlineData("115200", 2, 2, 3, "{0:f1} KB/s", 230400.0 / 21 / 1024)]     // 7E1.5: 21 half-bits
        [InlineData("12000000", 3, 0, 2, "{0:f1} MB/s", 24000000.0 / 22 / 1048576)] // 8N2: 22 half-bits
        [InlineData("fast", 3, 0, 1, "unknown", 0.0)]
        public void MaximumSpeedFollowsTheCharacterLength(string baud, int dataBitsIndex, int parityIndex, int stopBitsIndex, string format, double value)
        {
            using (var dlg = new SerialSettingsDialog(new AdvancedSerialPortSettings(), "COM1"))
            {
                Find<ComboBox>(dlg, "cbBitsPerSecond").Text = baud;
                Find<ComboBox>(dlg, "cbParity").SelectedIndex = parityIndex;
                Find<ComboBox>(dlg, "cbStopBits").SelectedIndex = stopBitsIndex;
                // First selects a different data-bits index, so the next line always changes the
                // selection and raises the change event that recomputes the label.
                Find<ComboBox>(dlg, "cbDataBits").SelectedIndex = dataBitsIndex == 3 ? 2 : 3;
                Find<ComboBox>(dlg, "cbDataBits").SelectedIndex = dataBitsIndex;
                // label7 holds the speed text, formatted with one decimal place.
                Assert.Equal(string.Format(format, value), Find<Label>(dlg, "label7").Text);
            }
        }
    }
}
