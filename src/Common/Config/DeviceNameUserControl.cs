namespace Mivotor.Chromeleon.DDK.IC.Common.Config
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    public partial class DeviceNameUserControl : UserControl
    {
        public string DeviceName
        {
            get { return m_TextBoxDeviceName.Text; }
            set { m_TextBoxDeviceName.Text = value; }
        }

        public DeviceNameUserControl()
        {
            this.InitializeComponent();
        }

        public DeviceNameUserControl(string deviceName)
        {
            this.InitializeComponent();
            // Set after InitializeComponent because the text box is created there.
            DeviceName = deviceName;
        }

        /// <summary>
        /// Handles when the validating event fires and the device name is valid
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnDeviceNameValidated(object sender, EventArgs e)
        {
            // WinForms raises Validated only if Validating was not cancelled. An empty string
            // clears the error icon.
            m_ErrorProvider.SetError((Control) sender, string.Empty);
        }

        /// <summary>
        /// Handles when the validating event fires and the device name is invalid.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnDeviceNameValidating(object sender, CancelEventArgs e)
        {
            // sender as Control yields null if the sender is not a Control. The rules live in
            // ConfigHelper.
            ConfigHelper.ValidateDeviceNameControl(sender as Control, e, this.m_ErrorProvider);
        }
    }
}
