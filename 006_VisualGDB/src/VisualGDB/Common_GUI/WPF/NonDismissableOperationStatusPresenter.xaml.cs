/*
 * A user control exposing an OperationStatusReporter through the bindable Reporter dependency
 * property, for the markup to present.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
  /// <summary>
  /// Interaction logic for NonDismissableOperationStatusPresenter.xaml
  /// </summary>
  public partial class NonDismissableOperationStatusPresenter : UserControl
  {
    public NonDismissableOperationStatusPresenter()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Registered without metadata, so the default value is null.
    /// </summary>
    public static readonly DependencyProperty ReporterProperty = DependencyProperty.Register("Reporter", typeof(MeldeTia.OperationStatusReporter), typeof(NonDismissableOperationStatusPresenter));

    public MeldeTia.OperationStatusReporter Reporter
    {
      get => (MeldeTia.OperationStatusReporter)GetValue(ReporterProperty);
      set => SetValue(ReporterProperty, value);
    }
  }
}
