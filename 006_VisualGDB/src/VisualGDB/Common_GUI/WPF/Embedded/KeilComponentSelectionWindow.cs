/*
 * Window whose code only loads its XAML and fixes its parent window.
 */
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded
{
    public partial class KeilComponentSelectionWindow
    {
        public KeilComponentSelectionWindow()
        {
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
        }
    }
}
