/*
 * Shows progress while a firmware file is sent to a device at a USB address over an
 * IConfigSendReceive link. Load shows the file name and starts a one-second timer. The first tick
 * stops the timer and runs the whole download on the UI thread, pumping messages between chunks.
 * The download is a series of string commands: a start command carrying the address and file path,
 * repeated chunk commands until a reply other than OK, an end command, and then a query for the
 * new firmware version. FirmwareDownloaded and FirmwareVersion report the outcome to the caller.
 */
using System.Windows.Forms;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    internal class DownloadForm : Form
    {
        private readonly string m_FileName;
        private readonly string m_UsbAddress;
        private readonly IConfigSendReceive m_SendReceive;
        private IContainer components;
        private Button m_ButtonClose;
        private Label m_LabelDownloadStatus;
        private Label m_LabelDownload;
        private ProgressBar m_ProgressBar;
        private Label m_LabelDisconnect;
        private Label m_LabelConnect;
        private System.Windows.Forms.Timer m_DelayStartDownloadTimer;

        /// <summary>
        /// Set only when the version query reply splits into at least two fields; an empty second
        /// field becomes DefaultFirmwareVersion, and otherwise any value the caller set stays.
        /// </summary>
        internal string FirmwareVersion { get; set; }

        public bool FirmwareDownloaded { get; private set; }

        // Newer firmware may need extra time to start; 2000 ms does not
        // bother the old firmware at all.
        private readonly int FirmwareResetTime = 2000;

        /// <summary>
        /// Empty strings are rejected the same way as null, both with ArgumentNullException.
        /// </summary>
        public DownloadForm(String fileName, String usbAddress, IConfigSendReceive sendReceive)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            if (String.IsNullOrEmpty(usbAddress))
            {
                throw new ArgumentNullException("usbAddress");
            }
            if (sendReceive == null)
            {
                throw new ArgumentNullException("sendReceive");
            }

            InitializeComponent();
            m_FileName = fileName;
            m_UsbAddress = usbAddress;
            m_SendReceive = sendReceive;
        }

        #region private methods

        #region Events

        private void OnDownloadTimerTick(object sender, EventArgs args)
        {
            // just execute this once.
            m_DelayStartDownloadTimer.Stop();

            // The download runs synchronously inside this tick handler, so the timer only delays
            // its start.
            DownloadModuleware();
        }

        #endregion

        private void ShowDownloadStatus(String message)
        {
            m_LabelDownloadStatus.Text = message;
            m_LabelDownloadStatus.Refresh();
        }

        private void ShowDisconnectStatus(String message)
        {
            m_LabelDisconnect.Text = message;
            m_LabelDisconnect.Visible = true;
            m_LabelDisconnect.Refresh();
        }

        private void DownloadModuleware()
        {
            // Saved so the finally block can restore it even if a send, file access or parse
            // throws.
            Cursor cursor = Cursor.Current;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                var info = new FileInfo(m_FileName);
                long fileSize = info.Length;
                // The bar advances one step per chunk command, so its maximum is the file size in
                // Size1K units; for example, if Size1K is 1024, a 512000-byte file gives 500
                // steps.
                m_ProgressBar.Maximum = (int)fileSize / CommonConstants.Size1K;
                // The start command is three fields joined by Delimiter: command name, USB address
                // and full file path.
                String identifier = "StartDownloadFirmware" + CommonConstants.Delimiter +
                                 m_UsbAddress + CommonConstants.Delimiter + m_FileName;
                ShowDisconnectStatus(Properties.Resources.Disconnecting);
                String message;
                m_SendReceive.SendReceive(identifier, out message);
                // Only an exact Abort reply counts as a failure to start; any other reply goes on
                // to the chunk loop.
                if (message != CommonConstants.Abort)
                {
                    ShowDisconnectStatus(Properties.Resources.DisconnectingDone);
                    // Each round trip sends the next part; the first reply that is not OK ends the
                    // loop, and that reply decides below whether the download aborted or finished.
                    do
                    {
                        m_SendReceive.SendReceive("DownloadFirmware", out message);
                        // The cap keeps Value within Maximum when there are more chunk replies
                        // than estimated steps.
                        if (m_ProgressBar.Value < m_ProgressBar.Maximum)
                        {
                            m_ProgressBar.Value += 1;
                            m_ProgressBar.Update();
                        }
                        // The short sleep and DoEvents let the form repaint and process input
                        // while this loop blocks the UI thread.
                        Thread.Sleep(10);
                        Application.DoEvents();
                    } while (message == CommonConstants.OK);

                    if (message != CommonConstants.Abort)
                    {
                        ShowDownloadStatus(Properties.Resources.DownloadWaitRestart);
                        m_SendReceive.SendReceive("EndDownloadFirmware", out message);
                        // The end command's reply replaces the wait-for-restart text shown just
                        // before it.
                        m_LabelDownloadStatus.Text = message;
                        // Gives the device time to restart before it is queried again.
                        Thread.Sleep(FirmwareResetTime);
                        identifier = "GetSerialNumber_FirmwareVersion_HardwareOptions" + CommonConstants.Delimiter + m_UsbAddress;
                        m_SendReceive.SendReceive(identifier, out message);
                        // Field 1 of the reply holds the firmware version; for a three-field
                        // reply, the middle field is taken.
                        string[] splitResponse = message.Split(new[] { CommonConstants.DelimiterChar });
                        if (splitResponse.Length >= 2)
                        {
                            FirmwareVersion = String.IsNullOrEmpty(splitResponse[1]) ? CommonConstants.DefaultFirmwareVersion : splitResponse[1];
                        }
                        // Success is recorded once the chunk loop ends without Abort, whatever the
                        // version query returned.
                        FirmwareDownloaded = true;

                    }
                    else
                    {
                        ShowDownloadStatus(Properties.Resources.DownloadFailed);
                        FirmwareDownloaded = false;
                    }
                }
                else
                {
                    ShowDisconnectStatus(Properties.Resources.DisconnectingFailed);
                    ShowDownloadStatus(Properties.Resources.FailedToStartDownload);
                    FirmwareDownloaded = false;
                }
                // Reached after both outcomes; the form has no control box, so the user closes it
                // with this button.
                m_ButtonClose.Enabled = true;
            }
            finally
            {
                Cursor.Current = cursor;
            }
        }

        private void OnLoad(object sender, EventArgs e)
        {
            m_LabelDownloadStatus.Text = Path.GetFileName(m_FileName);
            m_LabelDownloadStatus.Update();
            // Tick is subscribed here rather than in the designer; with the 1000 ms interval, the
            // download starts about one second after Load.
            m_DelayStartDownloadTimer.Tick += OnDownloadTimerTick;
            m_DelayStartDownloadTimer.Start();
        }

        #endregion private methods

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadForm));
            m_ButtonClose = new Button();
            m_LabelDownloadStatus = new Label();
            m_LabelDownload = new Label();
            m_ProgressBar = new ProgressBar();
            m_LabelDisconnect = new Label();
            m_LabelConnect = new Label();
            m_DelayStartDownloadTimer = new System.Windows.Forms.Timer(components);
            SuspendLayout();
            // 
            // m_ButtonClose
            // 
            resources.ApplyResources(m_ButtonClose, "m_ButtonClose");
            m_ButtonClose.DialogResult = DialogResult.OK;
            m_ButtonClose.Name = "m_ButtonClose";
            m_ButtonClose.UseVisualStyleBackColor = true;
            // 
            // m_LabelDownloadStatus
            // 
            resources.ApplyResources(m_LabelDownloadStatus, "m_LabelDownloadStatus");
            m_LabelDownloadStatus.Name = "m_LabelDownloadStatus";
            // 
            // m_LabelDownload
            // 
            resources.ApplyResources(m_LabelDownload, "m_LabelDownload");
            m_LabelDownload.Name = "m_LabelDownload";
            // 
            // m_ProgressBar
            // 
            resources.ApplyResources(m_ProgressBar, "m_ProgressBar");
            m_ProgressBar.Name = "m_ProgressBar";
            m_ProgressBar.Step = 1;
            m_ProgressBar.Style = ProgressBarStyle.Continuous;
            // 
            // m_LabelDisconnect
            // 
            resources.ApplyResources(m_LabelDisconnect, "m_LabelDisconnect");
            m_LabelDisconnect.Name = "m_LabelDisconnect";
            // 
            // m_LabelConnect
            // 
            resources.ApplyResources(m_LabelConnect, "m_LabelConnect");
            m_LabelConnect.Name = "m_LabelConnect";
            // 
            // m_DelayStartDownloadTimer
            // 
            m_DelayStartDownloadTimer.Interval = 1000;
            // 
            // DownloadDlg
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            ControlBox = false;
            Controls.Add(m_ButtonClose);
            Controls.Add(m_LabelDownloadStatus);
            Controls.Add(m_LabelDownload);
            Controls.Add(m_ProgressBar);
            Controls.Add(m_LabelDisconnect);
            Controls.Add(m_LabelConnect);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DownloadForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            TopMost = true;
            Load += OnLoad;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
