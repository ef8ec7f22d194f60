/*
 * Hosts the refactor-script editor window. It connects two text editors to the controller's script
 * and result buffers and forwards each edit and completion request to the controller. When a run
 * completes, it repaints syntax colours and output. Generated text leaves through Copy, Insert or
 * Ctrl+Enter, and each closes the window on success. Closing offers to save an unsaved script and
 * records the script's path for the next window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MeldeTia.Tools;
using VelmeNex.WPF.SmartTextEditors;
using AlviVia;
using GalleRio.CppEngine;
using VisualGDB;
using VisualGDB.Common_GUI;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
    public partial class RefactorScriptWindow : Window
    {
        /// <summary>
        /// Stays null if the host language service cannot supply keywords; output is still
        /// retokenized with whatever this holds.
        /// </summary>
        private Lexer _Tokenizer;

        private RefactorScriptWindow(RefactorContext ctx)
        {
            Controller = new ControllerImpl(Dispatcher, ctx);
            InitializeComponent();

            txtScript.SetBuffer(Controller.Script);
            txtResult.SetBuffer(Controller.Result);
            // Both single-line and multi-line change events go to the controller, so any edit
            // marks the script unsaved and, with auto-rerun on, runs it.
            txtScript.SingleLineChanged += (_, l, o, ol, n) => Controller.OnScriptEdited();
            txtScript.LinesChanged += (_, ol, or, nr) => Controller.OnScriptEdited();
            txtScript.KeyDown += TxtScript_KeyDown;
            txtScript.GetCompletionSuggestions += Controller.GetCompletionSugestions;
            txtScript.CompletionPopup = completionPopup;
            Controller.ScriptLoaded += Controller_ScriptLoaded;
            AdvancedMessageBox.FixWindowParent(this);

            // Visual settings come from the host language service; a failure is ignored, so the
            // editors keep their own defaults and the window still opens.
            try
            {
                var settings = HostHelpers.AppServices.ProjectRegistry.GetLanguageService().FontsAndColors.GetCodeVisualSettings();
                txtScript.ApplyVisualSettings(settings);
                txtResult.ApplyVisualSettings(settings);
            }
            catch
            {
            }

            try
            {
                _Tokenizer = new Lexer(HostHelpers.AppServices.ProjectRegistry.GetLanguageService().GetAnnotatedKeywords(), false);
            }
            catch
            {
            }

            Controller.ScriptCompleted += Controller_ScriptCompleted;
            // Must come after the ScriptCompleted subscription: loading selects a script, which
            // runs it and raises ScriptCompleted during this call.
            Controller.LoadScripts();
            CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.RefactorScript, WindowLocationKeys.Default);
            Activated += RefactorScriptWindow_Activated;
            Loaded += RefactorScriptWindow_Loaded;
        }

        void FocusOnScriptEditor()
        {
            try
            {
                txtScript.Focus();
            }
            catch
            {
            }
        }

        private void RefactorScriptWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus is queued at ApplicationIdle priority, so it happens after the dispatcher's
            // higher-priority work pending when the window loads.
            Dispatcher.BeginInvoke(new Action(FocusOnScriptEditor), DispatcherPriority.ApplicationIdle);
        }

        private void RefactorScriptWindow_Activated(object sender, EventArgs e)
        {
        }

        private void Controller_ScriptLoaded()
        {
            txtScript.RecalculateLayout();
            txtScript.Redraw();
        }

        private void TxtScript_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Ctrl+S in the script editor saves to the current path, the same as the Save button.
            if (e.KeyCode == System.Windows.Forms.Keys.S && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
            {
                Save_Click(null, null);
            }
        }

        /// <summary>
        /// Syntax colouring comes from the per-line diagnostics collected during parsing. The
        /// output then replaces the result text and is recoloured with the host tokenizer.
        /// </summary>
        void Controller_ScriptCompleted(object sender, ControllerImpl.ScriptCompletedEventArgs e)
        {
            txtScript.AttachColorInfo(e.ScriptTokens);

            txtResult.Text = e.Output;
            txtResult.Retokenize(_Tokenizer);
        }


        public static void Run(RefactorContext ctx)
        {
            // Shows an error and returns without opening unless the admin feature flag is enabled;
            // otherwise the window is shown as a dialog.
            if(!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
            {
                MessageDialogs.ShowError("Your edition of VisualKernel does not support RefactorScripts.");
                return;
            }

            var win = new RefactorScriptWindow(ctx);
            HostHelpers.ShowWindowDialog(win);
        }

        public ControllerImpl Controller { get; }

        private void ErrorList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var item = (sender as ListView)?.SelectedItem;
                // Only error entries react: the script caret moves to the error's line and start
                // offset, and the editor takes focus.
                if (item is ErrorLog.ErrorEntry entry)
                {
                    txtScript.MoveCaret(new TextBuffer.TextPosition(entry.Location.StartOffset, entry.Location.Line), TextBrowserControl.CaretDirection.Unspecified);
                    txtScript.Focus();
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing when no script is selected; failures such as a missing script
                // directory are reported to the user.
                Controller.SelectedScript?.Save(txtScript.Text, false);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Controller.SelectedScript?.Save(txtScript.Text, true);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the result text to the clipboard and then closes the window; if copying
                // fails, the window stays open.
                ClipboardHelper.SetText(new WindowInteropHelper(this).Handle, txtResult.Text);
                Close();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Controller.InsertScriptIntoCode(txtResult.Text);
                Close();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A failed save is reported and keeps the window open; any other failure while asking
            // to save is swallowed so closing is never blocked by an exception.
            base.OnClosing(e);
            try
            {
                if (Controller.SelectedScript?.IsUnsaved == true)
                {
                    // Cancel keeps the window open, and No closes it without saving the edits.
                    var res = MessageDialogs.AskYesNoCancel(string.Format("{0} is unsaved. Save it now?", Controller.SelectedScript));
                    if (res == System.Windows.Forms.DialogResult.Cancel)
                    {
                        e.Cancel = true;
                    }
                    else if (res == System.Windows.Forms.DialogResult.Yes)
                    {
                        try
                        {
                            Controller.SelectedScript.Save(txtScript.Text, false);
                        }
                        catch (Exception ex)
                        {
                            MessageDialogs.HandleException(ex);
                            e.Cancel = true;
                        }
                    }
                }

                // Recorded even when closing was cancelled; the next window's script list falls
                // back to this path when nothing else matches.
                ControllerImpl.LastUsedKnownRefactorScriptName = Controller.SelectedScript?.FullPath;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ctrl+Enter acts only when the last run logged no errors. It inserts the output into code
        /// when an inserter exists, otherwise copies it, and then closes; the early return skips
        /// the Escape check. With errors present, Ctrl+Enter is left to normal key handling.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Return)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (Controller.Errors == null)
                    {
                        try
                        {
                            if (Controller.CanInsertResult)
                                Controller.InsertScriptIntoCode(txtResult.Text);
                            else
                                ClipboardHelper.SetText(new WindowInteropHelper(this).Handle, txtResult.Text);
                            Close();
                        }
                        catch (Exception ex)
                        {
                            MessageDialogs.HandleException(ex);
                        }

                        return;
                    }
                }
            }

            // Escape closes the window only while no completion is active in the script editor.
            if (e.Key == Key.Escape && !txtScript.IsCompletionActive)
                Close_Click(null, null);
        }

        private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Controller.InputNodes.HandlePreviewKeyDown(sender, e);
        }

        private void ShowHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.VGDB_REFSCRIPT_README);
        }

        private void SearchableComboBox_FilterItem(object sender, SearchableComboBox.FilterItemEventArgs e)
        {
            if (e.Item is ControllerImpl.ScriptFile sf)
            {
                // Matches on the display name ignoring case, so an unsaved script's "*" marker
                // takes part in the match.
                e.Match = sf.Name.ContainsInsensitive(e.Filter);
            }
        }
    }
}
