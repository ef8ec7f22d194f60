/*
 * Settings dialog that edits a clone of GlobalSettings bound as DataContext. The original changes
 * only when OK copies the clone back, and Cancel simply discards the clone. The large block cutoff
 * is split into a checkbox, a number and a unit list. These are filled from the setting in the
 * constructor and recombined into the clone on every change once the constructor has finished. The
 * font, colour and palette buttons open dialogs and write their results into the clone.
 */
using SmarTTY.GUI.Backend;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using VisualTTY;
using static VisualTTY.DeviceTerminal.DeviceTerminalSettings;
using SD = System.Drawing;
using swf = System.Windows.Forms;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for GlobalSettingsWindow.xaml
    /// </summary>
    public partial class GlobalSettingsWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private GlobalSettings _OriginalSettings;
        private GlobalSettings _ClonedSettings;

        public GlobalSettingsWindow(GlobalSettings settings)
        {
            InitializeComponent();
            _OriginalSettings = settings;
            DataContext = _ClonedSettings = settings.Clone();
            // Zero means no cutoff, shown as an unchecked box with the other controls left at
            // their defaults.
            if(settings.LargeBlockCutoffPoint == 0)
            {
                cbCutoff.IsChecked = false;
            }
            else
            {
                cbCutoff.IsChecked = true;
                // The cutoff is shown in the largest unit that divides it evenly. 3145728 shows 3
                // with index 2, 2048 shows 2 with index 1, and 1536 shows 1536 with index 0.
                if (settings.LargeBlockCutoffPoint % (1024 * 1024) == 0)
                {
                    txtCutoffValue.Text = (settings.LargeBlockCutoffPoint / (1024 * 1024)).ToString();
                    lbCutoffUnit.SelectedIndex = 2;
                }
                else if (settings.LargeBlockCutoffPoint % 1024 == 0)
                {
                    txtCutoffValue.Text = (settings.LargeBlockCutoffPoint / 1024).ToString();
                    lbCutoffUnit.SelectedIndex = 1;
                }
                else
                {
                    txtCutoffValue.Text = settings.LargeBlockCutoffPoint.ToString();
                    lbCutoffUnit.SelectedIndex = 0;
                }
            }
            // Set last, so change events raised while the constructor fills the controls do not
            // rewrite the clone from half-filled values.
            _Initialized = true;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            // Copies the clone's values into the settings object the caller passed in.
            _ClonedSettings.CopyValuesTo(_OriginalSettings);
        }

        private void BrowseDir_Click(object sender, RoutedEventArgs e)
        {
            var fd = new swf.FolderBrowserDialog();
            if(fd.ShowDialog() == swf.DialogResult.OK)
            {
                _ClonedSettings.DefaultDownloadDirectory = fd.SelectedPath;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void EditFont_Click(object sender, RoutedEventArgs e)
        {
            var fd = new swf.FontDialog();
            var settings = _ClonedSettings;
            fd.Font = settings.EffectiveFont;
            if(fd.ShowDialog() == swf.DialogResult.OK)
            {
                try
                {
                    using (var g = SD.Graphics.FromHwnd(new WindowInteropHelper(this).Handle))
                    {
                        // Sample glyphs of very different natural widths, measured with the chosen
                        // font.
                        var samples = new[] { "M", "|", ".", "l", "L" };
                        var minWidth = g.MeasureString(samples[0], fd.Font).Width;
                        var maxWidth = minWidth;
                        foreach (var sample in samples)
                        {
                            var size = g.MeasureString(sample, fd.Font, 32767, SD.StringFormat.GenericTypographic);
                            minWidth = Math.Min(minWidth, size.Width);
                            maxWidth = Math.Max(minWidth, size.Width);
                        }
                        // A spread of more than one unit between minWidth and maxWidth rejects the
                        // font and leaves the clone's font unchanged.
                        if (Math.Abs(minWidth - maxWidth) > 1)
                        {
                            MessageBoxes.Error("The font you have selected is not a monospace font. The console window requires a monospace font, e.g. Courier New.");
                            return;
                        }
                    }
                    var fdfont = fd.Font;
                    _ClonedSettings.FontSize = fdfont.Size;
                    _ClonedSettings.FontName = fdfont.Name;
                    // SelectedFont is computed from the clone, so the window raises the
                    // notification itself for its binding to re-read the text.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedFont)));
                }
                catch { }
            }
        }

        public string SelectedFont
        {
            get
            {
                var c = _ClonedSettings.EffectiveFont;
                return $"{c.Name}, Size = {c.Size}";
            }
        }
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(sender is Border b)
            {
                EditColor(b);
            }
        }

        /// <summary>
        /// Finds the setting behind a colour swatch by walking the Background binding path from the
        /// border's DataContext with reflection. Each segment but the last is read as a property,
        /// or as a field if that gives null. The last segment must be a property holding a
        /// ColorWrapper. For a path "Palette.Foreground" it reads Palette, then edits its
        /// Foreground property. Any missing step returns without showing a dialog.
        /// </summary>
        public void EditColor(Border b)
        {
            var be = b.GetBindingExpression(Border.BackgroundProperty);
            var path = be?.ParentBinding?.Path?.Path;
            var target = b.DataContext;
            if(path == null || target == null)
            {
                return;
            }
            var path_even = path.Split('.');
            for(int i = 0; i < path_even.Length - 1; i++)
            {
                var p = target.GetType().GetProperty(path_even[i])?.GetValue(target);
                if(p == null)
                {
                    p = target.GetType().GetField(path_even[i])?.GetValue(target);
                }
                if(p == null)
                {
                    return;
                }
                target = p;
            }
            var pi = target.GetType().GetProperty(path_even.Last());
            if (pi == null) return;
            var sd = pi.GetValue(target);
            if(sd is ColorWrapper c)
            {
                var cd = new swf.ColorDialog();
                cd.Color = (SD.Color)c;
                // Cancelling the dialog leaves the value as it was.
                if (cd.ShowDialog() != swf.DialogResult.OK) return;
                var cdc = (ColorWrapper)cd.Color;
                pi.SetValue(target, cdc);
                // Re-reads the source so the swatch shows the new colour even if the reflected
                // setter raises no change notification.
                be.UpdateTarget();
            }
        }

        /// <summary>
        /// False until the constructor has loaded the cutoff controls, and ApplyCutoffSetting does
        /// nothing before then.
        /// </summary>
        private bool _Initialized;
        private void ApplyCutoffSetting(object sender, RoutedEventArgs e)
        {
            ApplyCutoffSetting();
        }

        private void ApplyCutoffSetting(object sender, SelectionChangedEventArgs e)
        {
            ApplyCutoffSetting();
        }

        private void ApplyCutoffSetting(object sender, TextChangedEventArgs e)
        {
            ApplyCutoffSetting();
        }
        private void ApplyCutoffSetting()
        {
            if (!_Initialized) return;
            // Text that is not a whole number leaves value at 0.
            int.TryParse(txtCutoffValue.Text, out var value);
            if(cbCutoff.IsChecked != true)
            {
                _ClonedSettings.LargeBlockCutoffPoint = 0;
                return;
            }
            // Index 0 is bytes, 1 is KiB and 2 is MiB, so "4" with index 2 stores 4194304. With no
            // unit selected, the setting is left unchanged.
            switch(lbCutoffUnit.SelectedIndex)
            {
                case 0:
                    _ClonedSettings.LargeBlockCutoffPoint = value;
                    break;
                case 1:
                    _ClonedSettings.LargeBlockCutoffPoint = value * 1024;
                    break;
                case 2:
                    _ClonedSettings.LargeBlockCutoffPoint = value * 1024 * 1024;
                    break;
            }
        }

        private void EditPalette_Click(object sender, RoutedEventArgs e)
        {
            // The editor starts from the current override, or from ConsolePalette's stock palette
            // when there is none. It is disposed after the dialog closes.
            using (var pe = new SmarTTY.GUI.Backend.PaletteEditor(_ClonedSettings.PaletteOverride ?? ConsolePalette.PuTTY))
            {
                if(pe.ShowDialog() == swf.DialogResult.OK)
                {
                    _ClonedSettings.PaletteOverride = pe.EditPalette;
                }
            }
        }
    }
}
