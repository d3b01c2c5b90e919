/*
 * Modal dialog for editing one device name. The constructor stores the incoming name, the Load
 * handler copies it into the embedded name control, and clicking OK copies the edited value back
 * into DeviceName. Cancel does not trigger validation and leaves DeviceName as it was passed in.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.IC.Common.Config;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public class DeviceNameDialog : Form
    {
        private IContainer components;
        private Button m_ButtonOK;
        private Button m_ButtonCancel;
        private DeviceNameUserControl m_DeviceNameUserControl;

        public string DeviceName { get; private set; }

        public DeviceNameDialog(string name)
        {
            // Set before InitializeComponent because Load copies it into the name control.
            DeviceName = name;
            InitializeComponent();
        }

        #region Events

        private void OnDeviceNameDialogLoad(object sender, EventArgs e)
        {
            m_DeviceNameUserControl.DeviceName = DeviceName;
        }

        private void OnButtonOKClick(object sender, EventArgs e)
        {
            // Runs only on the OK click, so closing with Cancel or Escape keeps the constructor's
            // name in DeviceName.
            DeviceName = m_DeviceNameUserControl.DeviceName;
        }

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
            m_DeviceNameUserControl = new DeviceNameUserControl();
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
            // m_DeviceNameUserControl (validates the name; the Cancel button does not cause validation)
            // 
            resources.ApplyResources(m_DeviceNameUserControl, "m_DeviceNameUserControl");
            m_DeviceNameUserControl.Name = "m_DeviceNameUserControl";
            // 
            // DeviceNameDlg
            // 
            AcceptButton = m_ButtonOK;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = m_ButtonCancel;
            Controls.Add(m_DeviceNameUserControl);
            Controls.Add(m_ButtonCancel);
            Controls.Add(m_ButtonOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DeviceNameDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            Load += OnDeviceNameDialogLoad;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
