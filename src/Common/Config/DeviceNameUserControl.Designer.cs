namespace Mivotor.Chromeleon.DDK.IC.Common.Config
{
    partial class DeviceNameUserControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceNameUserControl));
            this.m_TextBoxDeviceName = new System.Windows.Forms.TextBox();
            this.m_LabelDeviceName = new System.Windows.Forms.Label();
            this.m_ErrorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.m_ErrorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // m_TextBoxDeviceName
            // 
            resources.ApplyResources(this.m_TextBoxDeviceName, "m_TextBoxDeviceName");
            this.m_TextBoxDeviceName.Name = "m_TextBoxDeviceName";
            this.m_TextBoxDeviceName.Validating += new System.ComponentModel.CancelEventHandler(this.OnDeviceNameValidating);
            this.m_TextBoxDeviceName.Validated += new System.EventHandler(this.OnDeviceNameValidated);
            // 
            // m_LabelDeviceName
            // 
            resources.ApplyResources(this.m_LabelDeviceName, "m_LabelDeviceName");
            this.m_LabelDeviceName.Name = "m_LabelDeviceName";
            // 
            // m_ErrorProvider
            // 
            this.m_ErrorProvider.ContainerControl = this;
            // 
            // DeviceNameUserControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_TextBoxDeviceName);
            this.Controls.Add(this.m_LabelDeviceName);
            this.Name = "DeviceNameUserControl";
            ((System.ComponentModel.ISupportInitialize)(this.m_ErrorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private System.Windows.Forms.TextBox m_TextBoxDeviceName;
        private System.Windows.Forms.Label m_LabelDeviceName;
        private System.Windows.Forms.ErrorProvider m_ErrorProvider;
    }
}
