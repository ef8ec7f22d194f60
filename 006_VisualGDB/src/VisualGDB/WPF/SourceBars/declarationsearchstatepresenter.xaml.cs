/*
 * Handles the buttons of a declaration-search bar. Each click is forwarded to the
 * IDeclarationSearchBarModel held in the control's DataContext, and any exception goes to
 * MessageDialogs.HandleException. Cancel stops the search. The two include handlers pass either a
 * default PossibleIncludedFile or the one bound to the clicked element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalleRio.CppEngine;

namespace VisualGDB.WPF.SourceBars
{
	public partial class DeclarationSearchStatePresenter : UserControl
	{
		public DeclarationSearchStatePresenter()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Yields null when DataContext is not an IDeclarationSearchBarModel. The handlers below
		/// then throw a NullReferenceException, which their catch blocks report.
		/// </summary>
		public IDeclarationSearchBarModel Model { get { return DataContext as IDeclarationSearchBarModel; } }

        private void CancelSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
	        try
	        {
		        Model.Cancel();
	        }
	        catch(Exception ex)
	        {
				MessageDialogs.HandleException(ex);
	        }
        }

        private void IncludeDefault_Click(object sender, System.Windows.RoutedEventArgs e)
        {
	        try
	        {
		        // Passes the type's default value instead of a file taken from the clicked
		        // element.
		        Model.IncludeFile(default(PossibleIncludedFile));
	        }
	        catch(Exception ex)
	        {
				MessageDialogs.HandleException(ex);
	        }
        }

        private void IncludeSpecificFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
	        try
	        {
		        var fe = sender as FrameworkElement;
		        // If the sender is not a FrameworkElement, ctx stays null, fails the type test
		        // below and ends in the "Missing file" error.
		        var ctx = fe == null ? null : fe.DataContext;

		        if(ctx is PossibleIncludedFile)
		        {
			        var p = (PossibleIncludedFile)ctx;
			        Model.IncludeFile(p);
		        }
		        else
			        throw new Exception("Missing file");
	        }
	        catch(Exception ex)
	        {
				MessageDialogs.HandleException(ex);
	        }
        }
	}
}
