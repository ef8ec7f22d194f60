/*
 * Modal prompt for a tag name to be stored in a CommandLog2.TagDatabase for a given file. The
 * constructor calls CloseFile on the database for that file before the window is shown. The OK
 * handler refuses empty names and names that FindTag already reports, and keeps the dialog open by
 * setting Cancel.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;

namespace VisualGDB.WPF.IntegrationTests
{
    /// <summary>
    /// Interaction logic for TagNameRequestWindow.xaml
    /// </summary>
    public partial class TagNameRequestWindow : Window, INotifyPropertyChanged
    {
        string _TagName;
        public readonly CommandLog2.TagDatabase TagDatabase;
        readonly string _File;

        public TagNameRequestWindow(CommandLog2.TagDatabase tagDatabase, string file)
        {
            InitializeComponent();
            TagDatabase = tagDatabase;
            _File = file;
            TagDatabase.CloseFile(file);
            AdvancedMessageBox.FixWindowParent(this);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Selecting all text once the content is rendered lets typing replace any prefilled
            // name.
            txtName.SelectAll();
        }

        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
	    {
            if (string.IsNullOrEmpty(TagName))
            {
                MessageDialogs.ShowError("Please enter a tag name", new object[0]);
                e.Cancel = true;
                return;
            }

            var existing = TagDatabase.FindTag(_File, TagName);
            // A result with a null File means no existing tag clashes with the name; otherwise the
            // error shows the name of the file that owns the tag.
            if (existing.File != null)
            {
                MessageDialogs.ShowError("The tag '" + TagName + "' is already defined in " + System.IO.Path.GetFileName(existing.File), new object[0]);
                e.Cancel = true;
                return;
            }
	    }

        public string TagName
        {
            get { return _TagName; }
            set
            {
                _TagName = value;
                // Raising PropertyChanged keeps any binding to TagName in sync when the name is
                // set from code.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TagName)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
