/*
 * A Windows Forms dialog gathers a keystore path, passwords, key alias, algorithm, size, validity
 * and distinguished-name fields, then runs keytool.exe from the given kernel directory to generate
 * a self-signed key into that keystore. On accept, OnAccept checks the inputs in a fixed order and
 * shows the first failure through ErrorMessage. Only when every check passes does it call
 * GenerateKeyStore, which builds the distinguished name, quotes each argument with QuoteArgument
 * and runs keytool through ProcessRunner. Any failure resets DialogResult to None, so a modal
 * dialog stays open for correction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

public class KeyStoreCertificateForm : ErrorLabelFormBase
{
    /// <summary>
    /// Set once by the constructor; GenerateKeyStore expects keytool.exe under its bin subfolder.
    /// </summary>
    private string _kernelDir;

    private System.ComponentModel.IContainer components = null;
    private GroupBox gbKeystore;
    private GroupBox gbKey;
    private PathTextBox fsKeystoreLocation;
    private Label lblRepeatKeystorePassword;
    private Label lblKeystorePassword;
    private Label lblKeystoreLocation;
    private MaskedTextBox mtxtRepeatKeystorePassword;
    private MaskedTextBox mtxtKeystorePassword;
    private TextBox txtAlias;
    private Label lblAlias;
    private Label lblValidity;
    private Label lblKeySize;
    private Label lblKeyAlgorithm;
    private NumericUpDown nudValidity;
    private NumericUpDown nudKeySize;
    private ComboBox cbKeyAlgorithm;
    private GroupBox gbDistinguishedName;
    private Label lblStateName;
    private TextBox txtStateName;
    private Label lblCountry;
    private TextBox txtCountry;
    private Label lblLocalityName;
    private Label lblOrganizationName;
    private Label lblOrganizationUnit;
    private Label lblCommonName;
    private TextBox txtLocalityName;
    private TextBox txtOrganizationName;
    private TextBox txtOrganizationUnit;
    private TextBox txtCommonName;
    private Label lblRepeatKeyPassword;
    private Label lblKeyPassword;
    private MaskedTextBox mtxtRepeatKeyPassword;
    private MaskedTextBox mtxtKeyPassword;
    private ToolTip toolTip1;
    public string KeystoreLocation { get { return fsKeystoreLocation.Text; } }

    public KeyStoreCertificateForm(string kernelDir)
    {
        InitializeComponent();

        // Selects the first item, "DSA", so cbKeyAlgorithm.Text is never empty when it is passed
        // to -keyalg.
        cbKeyAlgorithm.SelectedIndex = 0;
        // Lifts the designer's upper limits (10000 days, 2048 bits) so larger values can be typed;
        // the minimums of 1 and 64 still apply.
        nudValidity.Maximum = decimal.MaxValue;
        nudKeySize.Maximum = decimal.MaxValue;
        _kernelDir = kernelDir;
    }

    protected override void OnAccept(object sender, EventArgs e)
    {
        try
        {
            if (string.IsNullOrEmpty(fsKeystoreLocation.Text))
                throw new Exception("The keystore location cannot be empty!");
            // Example: "abc12" has length 5 and is rejected here before the match check runs.
            if (string.IsNullOrEmpty(mtxtKeystorePassword.Text) || mtxtKeystorePassword.Text.Length < 6)
                throw new Exception("The keystore password must have 6 or more characters!");
            if (mtxtKeystorePassword.Text != mtxtRepeatKeystorePassword.Text)
            {
                // A mismatch clears both boxes so the user has to retype both entries.
                mtxtKeystorePassword.Text = mtxtRepeatKeystorePassword.Text = "";
                throw new Exception("The keystore passwords do not equal!");
            }
            if (string.IsNullOrEmpty(txtAlias.Text))
                throw new Exception("The key alias cannot be empty!");
            if (string.IsNullOrEmpty(mtxtKeyPassword.Text) || mtxtKeyPassword.Text.Length < 6)
                throw new Exception("The key password must have 6 or more characters!");
            if (mtxtKeyPassword.Text != mtxtRepeatKeyPassword.Text)
            {
                mtxtKeyPassword.Text = mtxtRepeatKeyPassword.Text = "";
                throw new Exception("The key passwords do not equal!");
            }
            // Without this check GenerateKeyStore would pass an empty -dname value.
            if (string.IsNullOrEmpty(txtCommonName.Text) && string.IsNullOrEmpty(txtOrganizationUnit.Text) &&
                string.IsNullOrEmpty(txtOrganizationName.Text) && string.IsNullOrEmpty(txtLocalityName.Text) &&
                string.IsNullOrEmpty(txtStateName.Text) && string.IsNullOrEmpty(txtCountry.Text))
                throw new Exception("At least one of the distinguished name fields must be specified!");
            // GenerateKeyStore shows its own error dialog, so this only keeps the form open.
            if (!GenerateKeyStore())
                DialogResult = System.Windows.Forms.DialogResult.None;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            DialogResult = System.Windows.Forms.DialogResult.None;
        }
    }

    /// <summary>
    /// Returns true only when keytool exits with code 0. A missing executable or a nonzero exit
    /// code throws, is shown through MessageDialogs.HandleException, and becomes false.
    /// </summary>
    protected bool GenerateKeyStore()
    {
        try
        {
            string keytool = Path.Combine(_kernelDir, @"bin\keytool.exe");
            if (!File.Exists(keytool)) throw new Exception("Keytool not found at " + keytool + "!");
            //build distringuished name
            string distinguishedName = "";
            // Fields are appended in the order CN, OU, O, L, S, C and joined by ", ", with commas
            // in values escaped; for example, common name "Dev, Team" plus country "US" gives
            // CN=Dev\, Team, C=US.
            if (!string.IsNullOrEmpty(txtCommonName.Text)) distinguishedName += string.Format("CN={0}", txtCommonName.Text.Replace(",", @"\,"));
            if (!string.IsNullOrEmpty(txtOrganizationUnit.Text)) distinguishedName += string.Format("{0}OU={1}", (!string.IsNullOrEmpty(distinguishedName) ? ", " : ""), txtOrganizationUnit.Text.Replace(",", @"\,"));
            if (!string.IsNullOrEmpty(txtOrganizationName.Text)) distinguishedName += string.Format("{0}O={1}", (!string.IsNullOrEmpty(distinguishedName) ? ", " : ""), txtOrganizationName.Text.Replace(",", @"\,"));
            if (!string.IsNullOrEmpty(txtLocalityName.Text)) distinguishedName += string.Format("{0}L={1}", (!string.IsNullOrEmpty(distinguishedName) ? ", " : ""), txtLocalityName.Text.Replace(",", @"\,"));
            if (!string.IsNullOrEmpty(txtStateName.Text)) distinguishedName += string.Format("{0}S={1}", (!string.IsNullOrEmpty(distinguishedName) ? ", " : ""), txtStateName.Text.Replace(",", @"\,"));
            if (!string.IsNullOrEmpty(txtCountry.Text)) distinguishedName += string.Format("{0}C={1}", (!string.IsNullOrEmpty(distinguishedName) ? ", " : ""), txtCountry.Text.Replace(",", @"\,"));

            string arguments = "-genkey -alias {0} -keyalg {1} -keysize {2} -dname {3} -keypass {4} -validity {5} -keystore {6} -storepass {7}";
            // The numeric values are passed as the decimals' text, such as 1024 for the default
            // key size; every string value is quoted.
            arguments = string.Format(arguments, QuoteArgument(txtAlias.Text), QuoteArgument(cbKeyAlgorithm.Text), nudKeySize.Value.ToString(), 
                QuoteArgument(distinguishedName), QuoteArgument(mtxtKeyPassword.Text), nudValidity.Value.ToString(), QuoteArgument(fsKeystoreLocation.Text), 
                QuoteArgument(mtxtKeystorePassword.Text));

            // Runs with keytool's own folder as the working directory; on a nonzero exit the
            // collected output lines, joined by spaces, become the error message.
            ProcessRunner e = new ProcessRunner(keytool, arguments, Path.GetDirectoryName(keytool), null, null, false);
            List<string> output = e.GetResult(false, false);
            if (e.ExitCode != 0) throw new Exception(string.Join(" ", output.ToArray()));
            return true;
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
            return false;
        }
    }

    /// <summary>
    /// Wraps the value in double quotes, escaping it by counting each run of backslashes. A run
    /// followed by a quote is doubled, plus one more backslash to escape the quote. A run before
    /// any other character is written unchanged. A trailing run is doubled so that it cannot escape
    /// the closing quote. For example, C:\dir\ becomes "C:\dir\\", and null becomes an empty pair
    /// of quotes.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (value == null) value = "";
        StringBuilder sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            if (c == '"')
                sb.Append('\\', backslashes * 2 + 1);
            else
                sb.Append('\\', backslashes);
            backslashes = 0;
            sb.Append(c);
        }
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// The components container owns toolTip1, so disposing it releases the tooltip.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout; the constructor later overrides the Maximum values set here for nudValidity
    /// and nudKeySize.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.gbKeystore = new System.Windows.Forms.GroupBox();
        this.lblRepeatKeystorePassword = new System.Windows.Forms.Label();
        this.lblKeystorePassword = new System.Windows.Forms.Label();
        this.mtxtRepeatKeystorePassword = new System.Windows.Forms.MaskedTextBox();
        this.mtxtKeystorePassword = new System.Windows.Forms.MaskedTextBox();
        this.fsKeystoreLocation = new PathTextBox();
        this.lblKeystoreLocation = new System.Windows.Forms.Label();
        this.gbKey = new System.Windows.Forms.GroupBox();
        this.gbDistinguishedName = new System.Windows.Forms.GroupBox();
        this.lblStateName = new System.Windows.Forms.Label();
        this.txtStateName = new System.Windows.Forms.TextBox();
        this.lblCountry = new System.Windows.Forms.Label();
        this.txtCountry = new System.Windows.Forms.TextBox();
        this.lblLocalityName = new System.Windows.Forms.Label();
        this.lblOrganizationName = new System.Windows.Forms.Label();
        this.lblOrganizationUnit = new System.Windows.Forms.Label();
        this.lblCommonName = new System.Windows.Forms.Label();
        this.txtLocalityName = new System.Windows.Forms.TextBox();
        this.txtOrganizationName = new System.Windows.Forms.TextBox();
        this.txtOrganizationUnit = new System.Windows.Forms.TextBox();
        this.txtCommonName = new System.Windows.Forms.TextBox();
        this.lblValidity = new System.Windows.Forms.Label();
        this.lblKeySize = new System.Windows.Forms.Label();
        this.lblKeyAlgorithm = new System.Windows.Forms.Label();
        this.nudValidity = new System.Windows.Forms.NumericUpDown();
        this.nudKeySize = new System.Windows.Forms.NumericUpDown();
        this.cbKeyAlgorithm = new System.Windows.Forms.ComboBox();
        this.lblRepeatKeyPassword = new System.Windows.Forms.Label();
        this.lblKeyPassword = new System.Windows.Forms.Label();
        this.mtxtRepeatKeyPassword = new System.Windows.Forms.MaskedTextBox();
        this.mtxtKeyPassword = new System.Windows.Forms.MaskedTextBox();
        this.txtAlias = new System.Windows.Forms.TextBox();
        this.lblAlias = new System.Windows.Forms.Label();
        this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
        this.gbKeystore.SuspendLayout();
        this.gbKey.SuspendLayout();
        this.gbDistinguishedName.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.nudValidity)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.nudKeySize)).BeginInit();
        this.SuspendLayout();
        // 
        // gbKeystore
        // 
        this.gbKeystore.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.gbKeystore.Controls.Add(this.lblRepeatKeystorePassword);
        this.gbKeystore.Controls.Add(this.lblKeystorePassword);
        this.gbKeystore.Controls.Add(this.mtxtRepeatKeystorePassword);
        this.gbKeystore.Controls.Add(this.mtxtKeystorePassword);
        this.gbKeystore.Controls.Add(this.fsKeystoreLocation);
        this.gbKeystore.Controls.Add(this.lblKeystoreLocation);
        this.gbKeystore.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
        this.gbKeystore.Location = new System.Drawing.Point(12, 12);
        this.gbKeystore.Name = "gbKeystore";
        this.gbKeystore.Size = new System.Drawing.Size(539, 101);
        this.gbKeystore.TabIndex = 1;
        this.gbKeystore.TabStop = false;
        this.gbKeystore.Text = "Keystore";
        // 
        // lblRepeatKeystorePassword
        // 
        this.lblRepeatKeystorePassword.AutoSize = true;
        this.lblRepeatKeystorePassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblRepeatKeystorePassword.Location = new System.Drawing.Point(6, 78);
        this.lblRepeatKeystorePassword.Name = "lblRepeatKeystorePassword";
        this.lblRepeatKeystorePassword.Size = new System.Drawing.Size(93, 13);
        this.lblRepeatKeystorePassword.TabIndex = 0;
        this.lblRepeatKeystorePassword.Text = "Repeat password:";
        // 
        // lblKeystorePassword
        // 
        this.lblKeystorePassword.AutoSize = true;
        this.lblKeystorePassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblKeystorePassword.Location = new System.Drawing.Point(6, 51);
        this.lblKeystorePassword.Name = "lblKeystorePassword";
        this.lblKeystorePassword.Size = new System.Drawing.Size(56, 13);
        this.lblKeystorePassword.TabIndex = 0;
        this.lblKeystorePassword.Text = "Password:";
        // 
        // mtxtRepeatKeystorePassword
        // 
        this.mtxtRepeatKeystorePassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.mtxtRepeatKeystorePassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.mtxtRepeatKeystorePassword.Location = new System.Drawing.Point(175, 74);
        this.mtxtRepeatKeystorePassword.Name = "mtxtRepeatKeystorePassword";
        this.mtxtRepeatKeystorePassword.Size = new System.Drawing.Size(358, 20);
        this.mtxtRepeatKeystorePassword.TabIndex = 3;
        this.mtxtRepeatKeystorePassword.UseSystemPasswordChar = true;
        // 
        // mtxtKeystorePassword
        // 
        this.mtxtKeystorePassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.mtxtKeystorePassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.mtxtKeystorePassword.Location = new System.Drawing.Point(175, 48);
        this.mtxtKeystorePassword.Name = "mtxtKeystorePassword";
        this.mtxtKeystorePassword.Size = new System.Drawing.Size(358, 20);
        this.mtxtKeystorePassword.TabIndex = 2;
        this.mtxtKeystorePassword.UseSystemPasswordChar = true;
        // 
        // fsKeystoreLocation
        // 
        this.fsKeystoreLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.fsKeystoreLocation.OpenFileMode = RemoteFileDialog.DialogMode.Save;
        this.fsKeystoreLocation.Filter = "Keystore (*.keystore;*.jks)|*.keystore;*.jks";
        this.fsKeystoreLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.fsKeystoreLocation.Location = new System.Drawing.Point(175, 19);
        this.fsKeystoreLocation.MinimumSize = new System.Drawing.Size(100, 20);
        this.fsKeystoreLocation.Name = "fsKeystoreLocation";
        this.fsKeystoreLocation.OpenDialogTitle = null;
        this.fsKeystoreLocation.Size = new System.Drawing.Size(358, 23);
        this.fsKeystoreLocation.TabIndex = 1;
        // 
        // lblKeystoreLocation
        // 
        this.lblKeystoreLocation.AutoSize = true;
        this.lblKeystoreLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblKeystoreLocation.Location = new System.Drawing.Point(6, 23);
        this.lblKeystoreLocation.Name = "lblKeystoreLocation";
        this.lblKeystoreLocation.Size = new System.Drawing.Size(51, 13);
        this.lblKeystoreLocation.TabIndex = 0;
        this.lblKeystoreLocation.Text = "Location:";
        // 
        // gbKey
        // 
        this.gbKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.gbKey.Controls.Add(this.gbDistinguishedName);
        this.gbKey.Controls.Add(this.lblValidity);
        this.gbKey.Controls.Add(this.lblKeySize);
        this.gbKey.Controls.Add(this.lblKeyAlgorithm);
        this.gbKey.Controls.Add(this.nudValidity);
        this.gbKey.Controls.Add(this.nudKeySize);
        this.gbKey.Controls.Add(this.cbKeyAlgorithm);
        this.gbKey.Controls.Add(this.lblRepeatKeyPassword);
        this.gbKey.Controls.Add(this.lblKeyPassword);
        this.gbKey.Controls.Add(this.mtxtRepeatKeyPassword);
        this.gbKey.Controls.Add(this.mtxtKeyPassword);
        this.gbKey.Controls.Add(this.txtAlias);
        this.gbKey.Controls.Add(this.lblAlias);
        this.gbKey.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
        this.gbKey.Location = new System.Drawing.Point(12, 119);
        this.gbKey.Name = "gbKey";
        this.gbKey.Size = new System.Drawing.Size(539, 360);
        this.gbKey.TabIndex = 2;
        this.gbKey.TabStop = false;
        this.gbKey.Text = "Self-signed Key";
        // 
        // gbDistinguishedName
        // 
        this.gbDistinguishedName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.gbDistinguishedName.Controls.Add(this.lblStateName);
        this.gbDistinguishedName.Controls.Add(this.txtStateName);
        this.gbDistinguishedName.Controls.Add(this.lblCountry);
        this.gbDistinguishedName.Controls.Add(this.txtCountry);
        this.gbDistinguishedName.Controls.Add(this.lblLocalityName);
        this.gbDistinguishedName.Controls.Add(this.lblOrganizationName);
        this.gbDistinguishedName.Controls.Add(this.lblOrganizationUnit);
        this.gbDistinguishedName.Controls.Add(this.lblCommonName);
        this.gbDistinguishedName.Controls.Add(this.txtLocalityName);
        this.gbDistinguishedName.Controls.Add(this.txtOrganizationName);
        this.gbDistinguishedName.Controls.Add(this.txtOrganizationUnit);
        this.gbDistinguishedName.Controls.Add(this.txtCommonName);
        this.gbDistinguishedName.Location = new System.Drawing.Point(6, 179);
        this.gbDistinguishedName.Name = "gbDistinguishedName";
        this.gbDistinguishedName.Size = new System.Drawing.Size(527, 175);
        this.gbDistinguishedName.TabIndex = 7;
        this.gbDistinguishedName.TabStop = false;
        this.gbDistinguishedName.Text = "Distinguished Name";
        this.toolTip1.SetToolTip(this.gbDistinguishedName, "The creator of the key. This name is shown as the issuer and subject of the certi" +
                "ficate.");
        // 
        // lblStateName
        // 
        this.lblStateName.AutoSize = true;
        this.lblStateName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblStateName.Location = new System.Drawing.Point(6, 126);
        this.lblStateName.Name = "lblStateName";
        this.lblStateName.Size = new System.Drawing.Size(64, 13);
        this.lblStateName.TabIndex = 0;
        this.lblStateName.Text = "State name:";
        this.toolTip1.SetToolTip(this.lblStateName, "State or province name.");
        // 
        // txtStateName
        // 
        this.txtStateName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtStateName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.txtStateName.Location = new System.Drawing.Point(169, 123);
        this.txtStateName.Name = "txtStateName";
        this.txtStateName.Size = new System.Drawing.Size(352, 20);
        this.txtStateName.TabIndex = 5;
        // 
        // lblCountry
        // 
        this.lblCountry.AutoSize = true;
        this.lblCountry.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblCountry.Location = new System.Drawing.Point(6, 152);
        this.lblCountry.Name = "lblCountry";
        this.lblCountry.Size = new System.Drawing.Size(122, 13);
        this.lblCountry.TabIndex = 0;
        this.lblCountry.Text = "Two-letter country code:";
        // 
        // txtCountry
        // 
        this.txtCountry.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtCountry.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.txtCountry.Location = new System.Drawing.Point(169, 149);
        this.txtCountry.MaxLength = 2;
        this.txtCountry.Name = "txtCountry";
        this.txtCountry.Size = new System.Drawing.Size(352, 20);
        this.txtCountry.TabIndex = 6;
        // 
        // lblLocalityName
        // 
        this.lblLocalityName.AutoSize = true;
        this.lblLocalityName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblLocalityName.Location = new System.Drawing.Point(6, 100);
        this.lblLocalityName.Name = "lblLocalityName";
        this.lblLocalityName.Size = new System.Drawing.Size(75, 13);
        this.lblLocalityName.TabIndex = 0;
        this.lblLocalityName.Text = "Locality name:";
        this.toolTip1.SetToolTip(this.lblLocalityName, "Locality (city) name.");
        // 
        // lblOrganizationName
        // 
        this.lblOrganizationName.AutoSize = true;
        this.lblOrganizationName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblOrganizationName.Location = new System.Drawing.Point(6, 74);
        this.lblOrganizationName.Name = "lblOrganizationName";
        this.lblOrganizationName.Size = new System.Drawing.Size(98, 13);
        this.lblOrganizationName.TabIndex = 0;
        this.lblOrganizationName.Text = "Organization name:";
        this.toolTip1.SetToolTip(this.lblOrganizationName, "Large organization name.");
        // 
        // lblOrganizationUnit
        // 
        this.lblOrganizationUnit.AutoSize = true;
        this.lblOrganizationUnit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblOrganizationUnit.Location = new System.Drawing.Point(6, 48);
        this.lblOrganizationUnit.Name = "lblOrganizationUnit";
        this.lblOrganizationUnit.Size = new System.Drawing.Size(89, 13);
        this.lblOrganizationUnit.TabIndex = 0;
        this.lblOrganizationUnit.Text = "Organization unit:";
        this.toolTip1.SetToolTip(this.lblOrganizationUnit, "Small organization (e.g, department or division) name.");
        // 
        // lblCommonName
        // 
        this.lblCommonName.AutoSize = true;
        this.lblCommonName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblCommonName.Location = new System.Drawing.Point(6, 22);
        this.lblCommonName.Name = "lblCommonName";
        this.lblCommonName.Size = new System.Drawing.Size(80, 13);
        this.lblCommonName.TabIndex = 0;
        this.lblCommonName.Text = "Common name:";
        this.toolTip1.SetToolTip(this.lblCommonName, "Common name of a person.");
        // 
        // txtLocalityName
        // 
        this.txtLocalityName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtLocalityName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.txtLocalityName.Location = new System.Drawing.Point(169, 97);
        this.txtLocalityName.Name = "txtLocalityName";
        this.txtLocalityName.Size = new System.Drawing.Size(352, 20);
        this.txtLocalityName.TabIndex = 4;
        // 
        // txtOrganizationName
        // 
        this.txtOrganizationName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtOrganizationName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.txtOrganizationName.Location = new System.Drawing.Point(169, 71);
        this.txtOrganizationName.Name = "txtOrganizationName";
        this.txtOrganizationName.Size = new System.Drawing.Size(352, 20);
        this.txtOrganizationName.TabIndex = 3;
        // 
        // txtOrganizationUnit
        // 
        this.txtOrganizationUnit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtOrganizationUnit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.txtOrganizationUnit.Location = new System.Drawing.Point(169, 45);
        this.txtOrganizationUnit.Name = "txtOrganizationUnit";
        this.txtOrganizationUnit.Size = new System.Drawing.Size(352, 20);
        this.txtOrganizationUnit.TabIndex = 2;
        // 
        // txtCommonName
        // 
        this.txtCommonName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtCommonName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.txtCommonName.Location = new System.Drawing.Point(169, 19);
        this.txtCommonName.Name = "txtCommonName";
        this.txtCommonName.Size = new System.Drawing.Size(352, 20);
        this.txtCommonName.TabIndex = 1;
        // 
        // lblValidity
        // 
        this.lblValidity.AutoSize = true;
        this.lblValidity.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblValidity.Location = new System.Drawing.Point(6, 155);
        this.lblValidity.Name = "lblValidity";
        this.lblValidity.Size = new System.Drawing.Size(79, 13);
        this.lblValidity.TabIndex = 0;
        this.lblValidity.Text = "Validity in days:";
        this.toolTip1.SetToolTip(this.lblValidity, "Validity period of the key in days. A value of 10000 or greater is recommended.");
        // 
        // lblKeySize
        // 
        this.lblKeySize.AutoSize = true;
        this.lblKeySize.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblKeySize.Location = new System.Drawing.Point(6, 128);
        this.lblKeySize.Name = "label2";
        this.lblKeySize.Size = new System.Drawing.Size(79, 13);
        this.lblKeySize.TabIndex = 0;
        this.lblKeySize.Text = "Key size in bits:";
        this.toolTip1.SetToolTip(this.lblKeySize, "Key size in bits. A value of 2048 or greater is recommended. For the DSA algorith" +
                "m the key size may be limited to 1024 bits.");
        // 
        // lblKeyAlgorithm
        // 
        this.lblKeyAlgorithm.AutoSize = true;
        this.lblKeyAlgorithm.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblKeyAlgorithm.Location = new System.Drawing.Point(6, 101);
        this.lblKeyAlgorithm.Name = "lblKeyAlgorithm";
        this.lblKeyAlgorithm.Size = new System.Drawing.Size(73, 13);
        this.lblKeyAlgorithm.TabIndex = 0;
        this.lblKeyAlgorithm.Text = "Key algorithm:";
        this.toolTip1.SetToolTip(this.lblKeyAlgorithm, "The encryption algorithm to use when generating the key pair.");
        // 
        // nudValidity
        // 
        this.nudValidity.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.nudValidity.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.nudValidity.Location = new System.Drawing.Point(175, 153);
        this.nudValidity.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
        this.nudValidity.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
        this.nudValidity.Name = "nudValidity";
        this.nudValidity.Size = new System.Drawing.Size(358, 20);
        this.nudValidity.TabIndex = 6;
        this.nudValidity.Value = new decimal(new int[] {
            10000,
            0,
            0,
            0});
        // 
        // nudKeySize
        // 
        this.nudKeySize.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.nudKeySize.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.nudKeySize.Increment = new decimal(new int[] {
            64,
            0,
            0,
            0});
        this.nudKeySize.Location = new System.Drawing.Point(175, 126);
        this.nudKeySize.Maximum = new decimal(new int[] {
            2048,
            0,
            0,
            0});
        this.nudKeySize.Minimum = new decimal(new int[] {
            64,
            0,
            0,
            0});
        this.nudKeySize.Name = "nudKeySize";
        this.nudKeySize.Size = new System.Drawing.Size(358, 20);
        this.nudKeySize.TabIndex = 5;
        this.nudKeySize.Value = new decimal(new int[] {
            1024,
            0,
            0,
            0});
        // 
        // cbKeyAlgorithm
        // 
        this.cbKeyAlgorithm.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.cbKeyAlgorithm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbKeyAlgorithm.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.cbKeyAlgorithm.FormattingEnabled = true;
        this.cbKeyAlgorithm.Items.AddRange(new object[] {
            "DSA",
            "RSA"});
        this.cbKeyAlgorithm.Location = new System.Drawing.Point(175, 98);
        this.cbKeyAlgorithm.Name = "cbKeyAlgorithm";
        this.cbKeyAlgorithm.Size = new System.Drawing.Size(358, 21);
        this.cbKeyAlgorithm.TabIndex = 4;
        // 
        // lblRepeatKeyPassword
        // 
        this.lblRepeatKeyPassword.AutoSize = true;
        this.lblRepeatKeyPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblRepeatKeyPassword.Location = new System.Drawing.Point(6, 75);
        this.lblRepeatKeyPassword.Name = "lblRepeatKeyPassword";
        this.lblRepeatKeyPassword.Size = new System.Drawing.Size(93, 13);
        this.lblRepeatKeyPassword.TabIndex = 0;
        this.lblRepeatKeyPassword.Text = "Repeat password:";
        // 
        // lblKeyPassword
        // 
        this.lblKeyPassword.AutoSize = true;
        this.lblKeyPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblKeyPassword.Location = new System.Drawing.Point(6, 48);
        this.lblKeyPassword.Name = "lblKeyPassword";
        this.lblKeyPassword.Size = new System.Drawing.Size(56, 13);
        this.lblKeyPassword.TabIndex = 0;
        this.lblKeyPassword.Text = "Password:";
        // 
        // mtxtRepeatKeyPassword
        // 
        this.mtxtRepeatKeyPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.mtxtRepeatKeyPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.mtxtRepeatKeyPassword.Location = new System.Drawing.Point(175, 71);
        this.mtxtRepeatKeyPassword.Name = "mtxtRepeatKeyPassword";
        this.mtxtRepeatKeyPassword.Size = new System.Drawing.Size(358, 20);
        this.mtxtRepeatKeyPassword.TabIndex = 3;
        this.mtxtRepeatKeyPassword.UseSystemPasswordChar = true;
        // 
        // mtxtKeyPassword
        // 
        this.mtxtKeyPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.mtxtKeyPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.mtxtKeyPassword.Location = new System.Drawing.Point(175, 45);
        this.mtxtKeyPassword.Name = "mtxtKeyPassword";
        this.mtxtKeyPassword.Size = new System.Drawing.Size(358, 20);
        this.mtxtKeyPassword.TabIndex = 2;
        this.mtxtKeyPassword.UseSystemPasswordChar = true;
        // 
        // txtAlias
        // 
        this.txtAlias.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtAlias.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.txtAlias.Location = new System.Drawing.Point(175, 19);
        this.txtAlias.MaxLength = 8;
        this.txtAlias.Name = "txtAlias";
        this.txtAlias.Size = new System.Drawing.Size(358, 20);
        this.txtAlias.TabIndex = 1;
        // 
        // lblAlias
        // 
        this.lblAlias.AutoSize = true;
        this.lblAlias.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
        this.lblAlias.Location = new System.Drawing.Point(6, 22);
        this.lblAlias.Name = "lblAlias";
        this.lblAlias.Size = new System.Drawing.Size(32, 13);
        this.lblAlias.TabIndex = 0;
        this.lblAlias.Text = "Alias:";
        // 
        // KeyStoreCertificateForm
        // 
        this.ClientSize = new System.Drawing.Size(563, 522);
        this.Controls.Add(this.gbKey);
        this.Controls.Add(this.gbKeystore);
        this.MinimumSize = new System.Drawing.Size(0, 560);
        this.Name = "KeyStoreCertificateForm";
        this.Text = "Create or Add to Keystore";
        this.Controls.SetChildIndex(this.gbKeystore, 0);
        this.Controls.SetChildIndex(this.gbKey, 0);
        this.gbKeystore.ResumeLayout(false);
        this.gbKeystore.PerformLayout();
        this.gbKey.ResumeLayout(false);
        this.gbKey.PerformLayout();
        this.gbDistinguishedName.ResumeLayout(false);
        this.gbDistinguishedName.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.nudValidity)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.nudKeySize)).EndInit();
        this.ResumeLayout(false);

    }
}
