/*
 * Shows a modal dialog while a header's including source file is being looked up. Show builds the
 * form, displays it with ShowDialogInVs and disposes it on close. A 200 ms timer polls
 * SearchProgress, updates the stage text and the bar, and closes with OK when the search
 * completes. A failure while polling or cancelling closes the dialog as Cancel.
 */
using System;
using System.Windows.Forms;
using System.IO;

/// <summary>
/// Shows the progress of the search for the source file that includes a header
/// </summary>
public partial class HeaderLookupProgressForm : DialogBase2
{
	SearchProgress m_Lookup;

	private HeaderLookupProgressForm(string inclStatement, SearchProgress lkp)
	{
		InitializeComponent();
		lblFN.Text = inclStatement;
		m_Lookup = lkp;
	}

	public static void Show(string inclStatement, SearchProgress lkp)
	{
		using (var f = new HeaderLookupProgressForm(inclStatement, lkp))
			((DisplayHelper)f).ShowDialogInVs();
	}

	private void timer1_Tick(object sender, EventArgs e)
	{
		try
		{
			var p = m_Lookup.GetProgress();
			switch(p.Stage)
			{
				case SearchProgress.SearchStage.BuildingIncludeStructure:
					lblProgress.Text = string.IsNullOrEmpty(p.ParentFile) ? "Caching included file tree..." : "Caching files included from " + Path.GetFileName(p.ParentFile) + "...";
					break;
				case SearchProgress.SearchStage.SearchingCandidates:
					lblProgress.Text = "Creating list of matching files...";
					break;
				case SearchProgress.SearchStage.CheckingMatches:
					lblProgress.Text = string.IsNullOrEmpty(p.ParentFile) ? "Checking matching files..." : "Checking " + Path.GetFileName(p.ParentFile) + "...";
					break;
				case SearchProgress.SearchStage.Completed:
					DialogResult = DialogResult.OK;
					break;
				default:
					lblProgress.Text = "Initializing...";
					break;
			}

			// The bar is determinate only when the counts are consistent. Example: 30 of 120 with
			// Maximum 100 gives 25; the long cast keeps the product from overflowing.
			if (p.ToProcess > 0 && p.Processed <= p.ToProcess)
			{
				progressBar1.Value = (int)((long)p.Processed * progressBar1.Maximum / p.ToProcess);
				progressBar1.Style = ProgressBarStyle.Continuous;
			}
			else progressBar1.Style = ProgressBarStyle.Marquee;
		}
		catch
		{
			DialogResult = DialogResult.Cancel;
		}
	}

	private void btnCancel_Click(object sender, EventArgs e)
	{
		try
		{
			// The button's Cancel DialogResult also closes the dialog.
			m_Lookup.Cancel(500);
		}
		catch
		{
			DialogResult = DialogResult.Cancel;
		}
	}
}
