using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Dialog for editing a device name. DeviceName holds the edited text after OK, otherwise the
    /// name passed in.
    /// </summary>
    public class DeviceNameDialog : Form
    {
        private IContainer components;
        private Button m_ButtonOK;
        private Button m_ButtonCancel;
        private Label m_LabelDeviceName;
        private TextBox m_TextBoxDeviceName;
        private ErrorProvider m_ErrorProvider;

        public string DeviceName { get; private set; }

        public DeviceNameDialog(string name)
        {
            // Set before InitializeComponent because Load copies it into the text box.
            DeviceName = name;
            InitializeComponent();
        }

        #region Events

        private void OnDeviceNameDialogLoad(object sender, EventArgs e)
        {
            m_TextBoxDeviceName.Text = DeviceName;
        }

        private void OnButtonOKClick(object sender, EventArgs e)
        {
            DeviceName = m_TextBoxDeviceName.Text;
        }

        #region Validation
        // Clear the error icon if the user addresses the problem.
        private void OnDeviceNameValidated(object sender, EventArgs e)
        {
            m_ErrorProvider.SetError((Control)sender, string.Empty);
        }

        // Validate the input of the device name control.
        private void OnDeviceNameValidating(object sender, CancelEventArgs e)
        {
            // The Cancel button does not cause validation, so an invalid name never blocks Cancel.
            ConfigHelper.ValidateDeviceNameControl(sender as Control, e, m_ErrorProvider);
        }

        #endregion

        #endregion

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
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceNameDialog));
            m_ButtonOK = new Button();
            m_ButtonCancel = new Button();
            m_LabelDeviceName = new Label();
            m_TextBoxDeviceName = new TextBox();
            m_ErrorProvider = new ErrorProvider(components);
            ((ISupportInitialize)(m_ErrorProvider)).BeginInit();
            SuspendLayout();
            // 
            // m_ButtonOK
            // 
            m_ButtonOK.DialogResult = DialogResult.OK;
            resources.ApplyResources(m_ButtonOK, "m_ButtonOK");
            m_ButtonOK.Name = "m_ButtonOK";
            m_ButtonOK.UseVisualStyleBackColor = true;
            m_ButtonOK.Click += OnButtonOKClick;
            // 
            // m_ButtonCancel
            // 
            m_ButtonCancel.CausesValidation = false;
            m_ButtonCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(m_ButtonCancel, "m_ButtonCancel");
            m_ButtonCancel.Name = "m_ButtonCancel";
            m_ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // m_LabelDeviceName
            // 
            resources.ApplyResources(m_LabelDeviceName, "m_LabelDeviceName");
            m_LabelDeviceName.Name = "m_LabelDeviceName";
            // 
            // m_TextBoxDeviceName
            // 
            resources.ApplyResources(m_TextBoxDeviceName, "m_TextBoxDeviceName");
            m_TextBoxDeviceName.Name = "m_TextBoxDeviceName";
            m_TextBoxDeviceName.Validating += OnDeviceNameValidating;
            m_TextBoxDeviceName.Validated += OnDeviceNameValidated;
            // 
            // m_ErrorProvider
            // 
            m_ErrorProvider.ContainerControl = this;
            // 
            // DeviceNameDlg
            // 
            AcceptButton = m_ButtonOK;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = m_ButtonCancel;
            Controls.Add(m_TextBoxDeviceName);
            Controls.Add(m_LabelDeviceName);
            Controls.Add(m_ButtonCancel);
            Controls.Add(m_ButtonOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DeviceNameDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            Load += OnDeviceNameDialogLoad;
            ((ISupportInitialize)(m_ErrorProvider)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
