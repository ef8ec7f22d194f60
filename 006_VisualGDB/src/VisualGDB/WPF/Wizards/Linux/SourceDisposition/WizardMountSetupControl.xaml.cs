/*
 * Builds a wizard control that displays source and target directories and a host name through
 * bindable dependency properties. When its setup button is clicked, it raises SetupClicked with a
 * flag telling whether a target directory is currently set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
    public partial class WizardMountSetupControl : UserControl
    {
        public WizardMountSetupControl()
        {
            InitializeComponent();
        }

        public event EventHandler<SetupEventArgs> SetupClicked;

        /// <summary>
        /// Each property defaults to null, which the click handler reads as "no target directory".
        /// </summary>
        public static readonly DependencyProperty SourceDirectoryProperty = DependencyProperty.Register("SourceDirectory", typeof(string), typeof(WizardMountSetupControl), new PropertyMetadata(null));
        public static readonly DependencyProperty TargetDirectoryProperty = DependencyProperty.Register("TargetDirectory", typeof(string), typeof(WizardMountSetupControl), new PropertyMetadata(null));
        public static readonly DependencyProperty HostNameProperty = DependencyProperty.Register("HostName", typeof(string), typeof(WizardMountSetupControl), new PropertyMetadata(null));

        public string SourceDirectory { set { SetValue(SourceDirectoryProperty, value); } get { return (string)GetValue(SourceDirectoryProperty); } }
        public string TargetDirectory { set { SetValue(TargetDirectoryProperty, value); } get { return (string)GetValue(TargetDirectoryProperty); } }
        public string HostName { set { SetValue(HostNameProperty, value); } get { return (string)GetValue(HostNameProperty); } }

        private void Setup_Click(object sender, RoutedEventArgs e)
        {
            // Validity means only that TargetDirectory is non-null, so an empty string still
            // counts as valid. Nothing is raised when there are no subscribers.
            SetupClicked?.Invoke(this, new SetupEventArgs(TargetDirectory != null));
        }

        public class SetupEventArgs : EventArgs
        {
            public readonly bool TargetDirectoryIsValid;
            public SetupEventArgs(bool targetDirectoryIsValid) { TargetDirectoryIsValid = targetDirectoryIsValid; }
        }
    }
}
