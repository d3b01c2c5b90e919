/*
 * Opens the detector configuration pages and the firmware download form under a real Windows Forms
 * message loop and plays the user's part. Each modal dialog blocks the test thread inside
 * ShowDialog, so the test's actions are scheduled beforehand with WhenShown. Its polling timer
 * finds the named form once it is visible and runs the action inside the dialog's own loop. An
 * exception from such an action is stored in m_Failure, and the form is closed so that ShowDialog
 * returns. The exception is then rethrown on the test's path, while a watchdog closes every open
 * form if none returns within 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Mivotor.Chromeleon.DDK.IC.Common;
using Mivotor.Chromeleon.DDK.IC.Common.Driver;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.HostStub;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The configuration dialogs and the firmware download, opened as the host's
    /// configuration program does (HostProgram config/download) and driven as a user does: a value
    /// set in a control, OK pressed, then the saved config (or the requests sent) read. Needs an X
    /// display (xvfb-run).
    /// </summary>
    public class ConfigDialogTests
    {
        /// <summary>
        /// Holds the first exception raised inside a timer callback, because such a callback runs
        /// within a modal loop and cannot fail the test directly; every later exception is ignored
        /// by the ?? checks.
        /// </summary>
        private Exception m_Failure;

        [Fact]
        public void DetectorPagesSaveTheChangedSettings()
        {
            // The tab is captured so that its DetectorName can still be checked after the dialog
            // has closed.
            DetectorConfigTab shown = null;
            ConfigManager config = Configure(ConfigNode.ED, tab =>
            {
                shown = tab;
                Find<TextBox>(tab, "m_TextBoxDetectorName").Text = "ED_A";
                var link = Find<ComboBox>(tab, "m_ComboLinkToPump");
                // If the pump entry were not listed, IndexOf would give -1, which clears the
                // selection, and the link assertion below would then fail.
                link.SelectedIndex = link.Items.IndexOf(@"ICS-1\Pump");
                // Row 1 is the DCAmp total channel and row 0 the DCAmp main channel, as the two
                // IsChecked assertions below show.
                Find<ListView>(tab, "m_ListViewDetectorChannels").Items[1].Checked = false;
                Find<ListView>(tab, "m_ListViewAnalogOut").Items[0].Checked = false;
                // Casting the enum to an index relies on the combo box items following the
                // TrendFunction order.
                Find<ComboBox>(tab, "m_ComboBoxTrendTime").SelectedIndex = (int)TrendFunction.ProgramStart;
                Find<NumericUpDown>(tab, "m_NumericUpDownTrendSeconds").Value = 45;
                Find<CheckBox>(tab, "m_CheckBoxDemoChromatogram").Checked = true;
                // The demo file list comes from the driver ("GetVirtualModeFiles#ED") in the background.
                var demo = Find<ComboBox>(tab, "m_ComboBoxDemoChromatogram");
                // WaitFor pumps messages, which lets the background fill post its list to the
                // combo box before OK is pressed.
                WaitFor(() => demo.SelectedIndex >= 0);
                // Pressing OK inside the callback ends the tab's ShowDialog with OK, so Configure
                // can return the saved config.
                Ok(tab);
            });

            Assert.Equal("ED_A", shown.DetectorName);
            Assert.Equal(@"ICS-1\Pump", config.GetNodeValue(ConfigNode.Detectors, ConfigNode.ED, ConfigNode.PumpFlowPortLink, ConfigNode.Name, null));
            Assert.False(config.IsChecked(ConfigNode.Detectors, ConfigNode.ED, ConfigNode.ED1DCAmpTotal));
            Assert.True(config.IsChecked(ConfigNode.Detectors, ConfigNode.ED, ConfigNode.ED1DCAmpMain));
            Assert.False(config.IsChecked(ConfigNode.Detectors, ConfigNode.ED, ConfigNode.AnalogOut));
            Assert.Equal(TrendFunction.ProgramStart, config.GetDetectorTrendFunction(ConfigNode.ED));
            Assert.Equal(45, config.GetDetectorTrendSeconds(ConfigNode.ED));
            Assert.True(config.GetDetectorDemoState(ConfigNode.ED));
            // The extension comes from the DemoFileExtension that Configure sets on the tab.
            Assert.Equal("demoED.ICS4000", config.GetDetectorDemoFile(ConfigNode.ED));
        }

        [Fact]
        public void SignalDialogSavesTheChannelWithTheFactorInvariant()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // A German culture makes the comma the decimal separator, so "2,5" below is read as
            // 2.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ConfigManager config = Configure(ConfigNode.QD, tab => Open(tab, "m_ListViewDetectorChannels", 0, "CdChannelDlg", dialog => Ok(dialog, () =>
                {
                    Find<TextBox>(dialog, "m_TextBoxName").Text = "QD_Main";
                    Find<TextBox>(dialog, "m_TextBoxUnit").Text = "mV";
                    Find<TextBox>(dialog, "m_TextBoxFactor").Text = "2,5";
                })));

                Assert.Equal("QD_Main", config.GetNodeValue(ConfigNode.Detectors, ConfigNode.QD, ConfigNode.QD1Main, ConfigNode.Name, null));
                Assert.Equal("mV", config.GetNodeValue(ConfigNode.Detectors, ConfigNode.QD, ConfigNode.QD1Main, ConfigNode.Unit, null));
                // Shown as "2,500" in German and stored invariant.
                Assert.Equal("2.5", config.GetNodeValue(ConfigNode.Detectors, ConfigNode.QD, ConfigNode.QD1Main, ConfigNode.Factor, null));
            }
            finally
            {
                // The culture is restored in finally so that a failed assertion cannot leak de-DE
                // into other tests on this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void EdSignalDialogSavesTheRowAndBothModes()
        {
            // Row 2 is the IntAmp main signal; its DCAmp partner is row 0.
            ConfigManager config = Configure(ConfigNode.ED, tab => Open(tab, "m_ListViewDetectorChannels", 2, "EdChannelDlg", dialog => Ok(dialog, () =>
            {
                // The dialog opens with the row's current name, which confirms that row 2 was the
                // row opened.
                Assert.Equal("ED_1_IntAmp", Find<TextBox>(dialog, "m_TextBoxName").Text);
                Find<TextBox>(dialog, "m_TextBoxName").Text = "ED_IA";
                Find<TextBox>(dialog, "m_TextBoxIaFactor").Text = "3";
                Find<TextBox>(dialog, "m_TextBoxDcUnit").Text = "pA";
            })));

            Func<ConfigNode, ConfigNode, string> value = (channel, node) => config.GetNodeValue(ConfigNode.Detectors, ConfigNode.ED, channel, node, null);
            Assert.Equal("ED_IA", value(ConfigNode.ED1IntAmpMain, ConfigNode.Name));
            Assert.Equal("3", value(ConfigNode.ED1IntAmpMain, ConfigNode.Factor));
            // The DC unit field of the IntAmp row's dialog is saved on the DCAmp partner channel,
            // while that partner's name stays at its default.
            Assert.Equal("pA", value(ConfigNode.ED1DCAmpMain, ConfigNode.Unit));
            Assert.Equal("ED_1_DCAmp", value(ConfigNode.ED1DCAmpMain, ConfigNode.Name));
        }

        [Fact]
        public void AnalogOutNameDialogSavesTheName()
        {
            // The name is edited in the dialog's DeviceNameUserControl.
            ConfigManager config = Configure(ConfigNode.ED, tab => Open(tab, "m_ListViewAnalogOut", 0, "DeviceNameDialog",
                dialog => Ok(dialog, () => Find<TextBox>(dialog, "m_TextBoxDeviceName").Text = "ED_Out")));

            Assert.Equal("ED_Out", config.GetAnalogOutName(ConfigNode.ED, ConfigNode.AnalogOut));
        }

        [Fact]
        public void FirmwareDownloadSendsTheFileInBlocks()
        {
            // The download gets 2500 zero bytes, which the assertion below expects to go out as
            // three DownloadFirmware blocks.
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[2500]);
            // The old version 0.9 lets the later assertion show that the version was replaced by
            // the one reported after the restart.
            var config = new ConfigManager(V1Session.SampleConfig) { FirmwareVersion = "0.9" };
            var requests = new List<string>();
            // Wraps the driver's SendReceive so that every request is logged in order before it is
            // forwarded.
            Func<IcDriver, ConfigSendReceive> recorded = driver => new ConfigSendReceive(request =>
            {
                requests.Add(request);
                return driver.SendReceive(request);
            });
            using (var session = new V1Session())
            {
                Action<Form> close = form =>
                {
                    var button = Find<Button>(form, "m_ButtonClose");
                    // The Close button is enabled only once the download is over, so the wait
                    // keeps the form open until then.
                    WaitFor(() => button.Enabled);
                    button.PerformClick();
                };
                // The form handler is registered before the call, because DownloadFirmware shows
                // the form modally and blocks.
                WhenShown("DownloadForm", close);
                Assert.True(ConfigHelper.DownloadFirmware(file, config, recorded(session.Driver)));
                Assert.Equal(new[] { "StartDownloadFirmware#Demo#" + file, "DownloadFirmware", "DownloadFirmware", "DownloadFirmware",
                    "EndDownloadFirmware", "GetSerialNumber_FirmwareVersion_HardwareOptions#Demo" }, requests);
                // The version the module reports after its restart.
                Assert.Equal("1.0.0", config.FirmwareVersion);

                // A driver that is not connected does not start it.
                requests.Clear();
                WhenShown("DownloadForm", close);
                // A driver that was never connected answers the first request, so only the
                // StartDownloadFirmware request is logged.
                Assert.False(ConfigHelper.DownloadFirmware(file, config, recorded(new IcDriver(new Ddk(), V1Session.SampleConfig))));
                Assert.Single(requests);
            }
            File.Delete(file);
            // Failures caught in the form callbacks surface here, after the temporary file has
            // been deleted.
            Rethrow();
        }

        [Fact]
        public void InvalidNamesUnitsAndNumbersKeepTheDialogsOpenUntilCancelled()
        {
            ConfigManager config = Configure(ConfigNode.QD, tab =>
            {
                // The detector's own name may not repeat one of its channels or its analog output.
                var name = Find<TextBox>(tab, "m_TextBoxDetectorName");
                // This text equals the analog output's name, which makes the validation report a
                // duplicate.
                name.Text = "QD_1_Analog_Out";
                // ValidateChildren runs every Validating handler and gives false once any of them
                // refuses its entry.
                Assert.False(tab.ValidateChildren());
                Assert.Equal(Resources.DuplicateNamePleaseRename, Error(tab, name));
                // A valid name is put back so that the tab's OK, pressed later by Open, can
                // succeed.
                name.Text = "QD";

                Open(tab, "m_ListViewDetectorChannels", 0, "CdChannelDlg", dialog =>
                {
                    // Each case is a control name, an invalid text and the error message expected
                    // for it.
                    var cases = new[]
                    {
                        Tuple.Create("m_TextBoxName", "", Resources.InvalidModuleNameLength),
                        Tuple.Create("m_TextBoxName", new string('A', CommonConstants.DeviceNameSize + 1), Resources.InvalidModuleNameLength),
                        Tuple.Create("m_TextBoxName", "QD 1", Resources.InvalidCharactersForModuleName),
                        Tuple.Create("m_TextBoxUnit", "m3", Resources.BadUnit),
                        Tuple.Create("m_TextBoxUnit", "", Resources.BadUnit),
                        Tuple.Create("m_TextBoxFactor", "x", Resources.BadNumericNumber),
                    };
                    foreach (var invalid in cases)
                    {
                        var textBox = Find<TextBox>(dialog, invalid.Item1);
                        string valid = textBox.Text;
                        textBox.Text = invalid.Item2;
                        Assert.False(dialog.ValidateChildren());
                        Assert.Equal(invalid.Item3, Error(dialog, textBox));
                        // The original text is restored after each case, so only one entry is
                        // invalid at a time.
                        textBox.Text = valid;
                    }
                    // With every entry back to its original value, the whole dialog validates
                    // again.
                    Assert.True(dialog.ValidateChildren());

                    // A press on OK is refused while an entry is invalid (the focus stays), one on Cancel is not.
                    var factor = Find<TextBox>(dialog, "m_TextBoxFactor");
                    factor.Focus();
                    factor.Text = "x";
                    // The focus cannot leave the invalid factor field, so the OK button cannot
                    // take it.
                    Assert.False(((Button)dialog.AcceptButton).Focus());
                    var cancel = (Button)dialog.CancelButton;
                    Assert.True(cancel.Focus());
                    // Cancel closes the dialog without saving, and Open then presses OK on the
                    // tab, which saves the config.
                    cancel.PerformClick();
                });
            });

            // The factor keeps its default of 1 because the channel dialog was cancelled.
            Assert.Equal("1", config.GetNodeValue(ConfigNode.Detectors, ConfigNode.QD, ConfigNode.QD1Main, ConfigNode.Factor, null));
        }

        /// <summary>The detector's pages for node of the sample config, as HostProgram config shows them.</summary>
        private ConfigManager Configure(ConfigNode node, Action<DetectorConfigTab> act)
        {
            var config = new ConfigManager(V1Session.SampleConfig);
            // The driver is built from the config's XML, and the exchange forwards the pages'
            // requests to it.
            var driver = new IcDriver(new Ddk(), config.ToString());
            var exchange = new ConfigDriverExchange(driver.SendReceive);
            // This port is what the link combo box offers as "ICS-1\Pump".
            exchange.AddPort("ICS-1", "Pump");
            using (var tab = new DetectorConfigTab(exchange, node, node.ToString(), config, null, exchange)
                { PumpFlowPortUser = true, SimulationMode = config.IsSimulationMode, DemoFileExtension = "ICS4000" })
            {
                // The pages are filled from the config before the tab is shown.
                tab.FillPages();
                WhenShown("DetectorConfigTab", form => act((DetectorConfigTab)form));
                // If an action never closes its dialog, the watchdog records a timeout, unless
                // another failure came first, and closes every open form.
                var watchdog = new System.Windows.Forms.Timer { Interval = 30000 };
                watchdog.Tick += (sender, e) =>
                {
                    m_Failure = m_Failure ?? new TimeoutException("a dialog stayed open");
                    // Open forms are listed oldest first, so reversing the list closes nested
                    // dialogs before the forms that own them.
                    Application.OpenForms.Cast<Form>().Reverse().ToList().ForEach(Close);
                };
                watchdog.Start();
                // ShowDialog runs its own message loop, and the WhenShown and watchdog timers fire
                // inside it.
                DialogResult result = tab.ShowDialog();
                watchdog.Dispose();
                // Rethrow runs before the result check, so the actual failure is reported and not
                // a Cancel result caused by closing the form.
                Rethrow();
                Assert.Equal(DialogResult.OK, result);
            }
            return config;
        }

        /// <summary>Double-clicks the row of a list on its page, acts on the dialog it opens, then presses OK on the pages.</summary>
        private void Open(DetectorConfigTab tab, string listName, int row, string dialogName, Action<Form> act)
        {
            var list = Find<ListView>(tab, listName);
            // The list's parent must itself be a TabPage, because that page is selected so that
            // the list is shown.
            Find<TabControl>(tab, "m_DetTabControl").SelectedTab = (TabPage)list.Parent;
            list.Items[row].Selected = true;
            WhenShown(dialogName, act);
            // OnDoubleClick is protected, so it is called through reflection to raise DoubleClick
            // on the selected row without mouse input.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
            // The row's dialog has closed by the time the double-click handler returns, so the
            // tab's OK comes after the dialog's changes.
            Ok(tab);
        }

        /// <summary>Acts on the form of that name once it is shown (a modal dialog blocks the caller).</summary>
        private void WhenShown(string name, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // The most recently opened visible form with that name is taken, which is the
                // topmost dialog when several share the name.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Name == name);
                if (form == null)
                {
                    return;
                }
                // The timer is disposed before the action runs, because the action may open a
                // nested modal loop during which the timer would fire again.
                timer.Dispose();
                try
                {
                    act(form);
                }
                catch (Exception exception)
                {
                    m_Failure = m_Failure ?? exception;
                    // Closing the failed form lets its ShowDialog return, so the test reaches
                    // Rethrow.
                    Close(form);
                }
            };
            timer.Start();
        }

        /// <summary>Closes a dialog whatever its entries hold, so that a failed test never leaves it open.</summary>
        private static void Close(Form form)
        {
            // With validation off, an invalid entry cannot cancel the close.
            form.AutoValidate = AutoValidate.Disable;
            form.DialogResult = DialogResult.Cancel;
            form.Close();
        }

        private static void Ok(Form form, Action change = null)
        {
            // The change is made before OK, so OK's validation and saving see the new values.
            change?.Invoke();
            ((Button)form.AcceptButton).PerformClick();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // The 30-second limit matches the watchdog, and it fails the test instead of spinning
            // without end.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // DoEvents processes pending messages on the UI thread, including results posted
                // from background work.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // The search runs through all child controls, and Single fails if the name matches no
            // control or more than one.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static string Error(Form form, Control control)
        {
            // The form's private m_ErrorProvider field is read to get the message that validation
            // set on the control.
            var provider = (ErrorProvider)form.GetType().GetField("m_ErrorProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            return provider.GetError(control);
        }

        private void Rethrow()
        {
            if (m_Failure != null)
            {
                // ExceptionDispatchInfo rethrows with the original stack trace, so the report
                // shows where the callback failed.
                ExceptionDispatchInfo.Capture(m_Failure).Throw();
            }
        }
    }
}
