namespace VisualGDB.Add_In
{
    partial class GDBConsoleTextBox
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
            this.MarginsHidden = true;
            this.Name = "FastConsoleTextBox";
            this.ReadOnlyMode = true;
            this.ResumeLayout(false);
        }
    }
}
