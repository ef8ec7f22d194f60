/*
 * Intercepts Ctrl+F before normal key handling and lets the HandleCtrlF subscriber decide whether
 * the key is treated as input.
 */
using System.Windows.Forms;

namespace VisualGDB.Add_In
{
    public partial class GDBConsoleTextBox : ConsoleTextOperations
    {
        public delegate bool CtrlFHandler();
        public event CtrlFHandler HandleCtrlF;

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if(e.Control)
            {
                switch(e.KeyCode)
                {
                    case Keys.F:
                        // With no subscriber the key is not marked as input; the base handler runs
                        // in every case.
                        e.IsInputKey = (HandleCtrlF != null) ? HandleCtrlF() : false;
                        break;
                }
            }
            
            base.OnPreviewKeyDown(e);
        }
    }
}
