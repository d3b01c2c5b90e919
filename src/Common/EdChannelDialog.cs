/*
 * Dialog for editing one channel row of a list view: a name, plus a unit and a numeric factor for
 * both IA and DC. The constructor reads the item text and sub-items 1 to 4 into the properties.
 * Load shows them in text boxes, with factors at three decimals in the current culture, and the OK
 * click parses the boxes back into the properties. Each box is checked through ConfigHelper when
 * it loses focus, and its error icon is cleared once it passes; Cancel does not trigger
 * validation.
 */
using System.Globalization;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public class EdChannelDialog : Form
    {
        private IContainer components;
        private Button m_ButtonOK;
        private Button m_ButtonCancel;
        private Label label1;
        private TextBox m_TextBoxName;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private TextBox m_TextBoxIaUnit;
        private TextBox m_TextBoxIaFactor;
        private TextBox m_TextBoxDcUnit;
        private TextBox m_TextBoxDcFactor;
        private ErrorProvider m_ErrorProvider;

        public string ChannelName { get; private set; }

        public string IaUnit { get; private set; }

        public float IaFactor { get; private set; }

        public string DcUnit { get; private set; }

        public float DcFactor { get; private set; }

        #region public methods

        /// <summary>
        /// Requires at least five sub-items (index 0 mirrors the item text) and factor texts that
        /// Convert.ToSingle can parse in the current culture; otherwise indexing or parsing throws.
        /// </summary>
        public EdChannelDialog(ListViewItem channel)
        {
            InitializeComponent();
            ChannelName = channel.Text;
            IaUnit = channel.SubItems[1].Text;
            IaFactor = Convert.ToSingle(channel.SubItems[2].Text);
            DcUnit = channel.SubItems[3].Text;
            DcFactor = Convert.ToSingle(channel.SubItems[4].Text);
        }

        #endregion public methods

        #region private methods

        private void OnLoad(object sender, EventArgs e)
        {
            m_TextBoxName.Text = ChannelName;
            m_TextBoxIaUnit.Text = IaUnit;
            m_TextBoxDcUnit.Text = DcUnit;
            // F3 rounds for display, so 1.23456 shows as 1.235, and OK parses the rounded text
            // back.
            m_TextBoxIaFactor.Text = IaFactor.ToString("F3", CultureInfo.CurrentCulture);
            m_TextBoxDcFactor.Text = DcFactor.ToString("F3", CultureInfo.CurrentCulture);
        }

        // Clear the error icon if the user addresses the problem.
        private void OnValidated(object sender, EventArgs e)
        {
            // The direct cast assumes the sender is a control, which holds for the text boxes
            // wired to this handler.
            m_ErrorProvider.SetError((Control)sender, string.Empty);
        }

        // Validate the input of the device name control.
        private void OnNameValidating(object sender, CancelEventArgs e)
        {
            ConfigHelper.ValidateDeviceNameControl(sender as Control, e, m_ErrorProvider);
        }

        // Validate the input of the unit control.
        private void OnUnitValidating(object sender, CancelEventArgs e)
        {
            ConfigHelper.ValidateUnitControl(sender as Control, e, m_ErrorProvider);
        }

        // Validate the input of the factor controls.
        private void OnFactorValidating(object sender, CancelEventArgs e)
        {
            ConfigHelper.ValidateNumericControl(sender as Control, e, m_ErrorProvider);
        }

        // Transfers the values of the dialog controls to the properties.
        private void OnOK(object sender, EventArgs e)
        {
            ChannelName = m_TextBoxName.Text;
            IaUnit = m_TextBoxIaUnit.Text;
            DcUnit = m_TextBoxDcUnit.Text;
            // Uses the same current-culture parsing as the F3 formatting in OnLoad, so a displayed
            // value parses back.
            IaFactor = Convert.ToSingle(m_TextBoxIaFactor.Text);
            DcFactor = Convert.ToSingle(m_TextBoxDcFactor.Text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(EdChannelDialog));
            m_ButtonOK = new Button();
            m_ButtonCancel = new Button();
            label1 = new Label();
            m_TextBoxName = new TextBox();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            label5 = new Label();
            m_TextBoxIaUnit = new TextBox();
            m_TextBoxIaFactor = new TextBox();
            m_TextBoxDcUnit = new TextBox();
            m_TextBoxDcFactor = new TextBox();
            m_ErrorProvider = new ErrorProvider(components);
            ((ISupportInitialize)(m_ErrorProvider)).BeginInit();
            SuspendLayout();
            // 
            // m_ButtonOK
            // 
            resources.ApplyResources(m_ButtonOK, "m_ButtonOK");
            m_ButtonOK.DialogResult = DialogResult.OK;
            m_ButtonOK.Name = "m_ButtonOK";
            m_ButtonOK.UseVisualStyleBackColor = true;
            m_ButtonOK.Click += OnOK;
            // 
            // m_ButtonCancel
            // 
            resources.ApplyResources(m_ButtonCancel, "m_ButtonCancel");
            m_ButtonCancel.CausesValidation = false;
            m_ButtonCancel.DialogResult = DialogResult.Cancel;
            m_ButtonCancel.Name = "m_ButtonCancel";
            m_ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // m_TextBoxName
            // 
            resources.ApplyResources(m_TextBoxName, "m_TextBoxName");
            m_TextBoxName.Name = "m_TextBoxName";
            m_TextBoxName.Validated += OnValidated;
            m_TextBoxName.Validating += OnNameValidating;
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(label4, "label4");
            label4.Name = "label4";
            // 
            // label5
            // 
            resources.ApplyResources(label5, "label5");
            label5.Name = "label5";
            // 
            // m_TextBoxIaUnit
            // 
            resources.ApplyResources(m_TextBoxIaUnit, "m_TextBoxIaUnit");
            m_TextBoxIaUnit.Name = "m_TextBoxIaUnit";
            m_TextBoxIaUnit.Validated += OnValidated;
            m_TextBoxIaUnit.Validating += OnUnitValidating;
            // 
            // m_TextBoxIaFactor
            // 
            resources.ApplyResources(m_TextBoxIaFactor, "m_TextBoxIaFactor");
            m_TextBoxIaFactor.Name = "m_TextBoxIaFactor";
            m_TextBoxIaFactor.Validated += OnValidated;
            m_TextBoxIaFactor.Validating += OnFactorValidating;
            // 
            // m_TextBoxDcUnit
            // 
            resources.ApplyResources(m_TextBoxDcUnit, "m_TextBoxDcUnit");
            m_TextBoxDcUnit.Name = "m_TextBoxDcUnit";
            m_TextBoxDcUnit.Validated += OnValidated;
            m_TextBoxDcUnit.Validating += OnUnitValidating;
            // 
            // m_TextBoxDcFactor
            // 
            resources.ApplyResources(m_TextBoxDcFactor, "m_TextBoxDcFactor");
            m_TextBoxDcFactor.Name = "m_TextBoxDcFactor";
            m_TextBoxDcFactor.Validated += OnValidated;
            m_TextBoxDcFactor.Validating += OnFactorValidating;
            // 
            // m_ErrorProvider
            // 
            m_ErrorProvider.ContainerControl = this;
            // 
            // EdChannelDlg
            // 
            AcceptButton = m_ButtonOK;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = m_ButtonCancel;
            Controls.Add(m_TextBoxDcFactor);
            Controls.Add(m_TextBoxDcUnit);
            Controls.Add(m_TextBoxIaFactor);
            Controls.Add(m_TextBoxIaUnit);
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(m_TextBoxName);
            Controls.Add(label1);
            Controls.Add(m_ButtonCancel);
            Controls.Add(m_ButtonOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EdChannelDlg";
            ShowIcon = false;
            ShowInTaskbar = false;
            Load += OnLoad;
            ((ISupportInitialize)(m_ErrorProvider)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Windows Form Designer generated code

        #endregion private methods
    }
}
