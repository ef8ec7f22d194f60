/*
 * A modal dialog that collects the binary, group and test names for a new mbed test. Run binds a
 * fresh ControllerImpl as the window's DataContext and shows the window. If the dialog result is
 * true, it copies the edited values into a NewTestSummary. TestName follows BinaryName until a
 * test name is set explicitly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using VisualGDB.Utils;
using VisualGDB.GUI.WPF;
using Microsoft.Win32;

namespace VisualGDB.WPF.Embedded
{
    public partial class NewMbedTestWindow : Window
    {
        private NewMbedTestWindow()
        {
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
        }

        public static NewTestSummary Run(string name, string testGroup)
        {
            // A null group falls back to "main", so a group is pre-filled unless the caller passes
            // one.
            var dataContext = new ControllerImpl() { BinaryName = name, GroupName = testGroup ?? "main" };
            var window = new NewMbedTestWindow() { DataContext = dataContext };
            // A cancelled or closed dialog yields a default summary whose fields are all null,
            // which callers can use to detect cancellation.
            if (HostHelpers.ShowWindowDialog(window) != true)
                return new NewTestSummary();
            return dataContext.BuildTestSummary();
        }

        public struct NewTestSummary
        {
            public string BinaryName;
            public string GroupName;
            public string TestName;

            /// <summary>
            /// This is the path relative to the group. For example, GroupName "main" and BinaryName
            /// "blinky" give "main\blinky", while a null or empty group gives just "blinky".
            /// </summary>
            public string Subdir
            {
                get
                {
                    if (String.IsNullOrEmpty(GroupName))
                        return BinaryName;
                    return GroupName + "\\" + BinaryName;
                }
            }
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            private string _BinaryName;
            public string BinaryName
            {
                get
                {
                    return _BinaryName;
                }
                set
                {
                    _BinaryName = value;
                    OnPropertyChanged("BinaryName");
                    // TestName is also announced here because its getter falls back to BinaryName
                    // while no explicit test name has been set.
                    OnPropertyChanged("TestName");
                }
            }
            private string _GroupName;
            public string GroupName
            {
                get
                {
                    return _GroupName;
                }
                set
                {
                    _GroupName = value;
                    OnPropertyChanged("GroupName");
                }
            }

            private string _TestName;
            public string TestName
            {
                get
                {
                    // Once any non-null value is assigned, including an empty string, TestName
                    // stops following BinaryName.
                    return _TestName ?? _BinaryName;
                }
                set
                {
                    _TestName = value;
                    OnPropertyChanged("TestName");
                }
            }

            public NewTestSummary BuildTestSummary()
            {
                return new NewTestSummary() { BinaryName = BinaryName, GroupName = GroupName, TestName = TestName };
            }
        }
    }
}
