/*
 * A modal dialog edits one detector's settings, reading them from a ConfigManager into five tabs
 * and writing them back when OK is accepted. The caller builds it, sets the public properties
 * (pump link use, serial number, simulation mode, caption, demo file extension), then calls
 * FillPages, because each Fill method reads those properties. Signal and analog-out rows are
 * edited through child dialogs and checked for duplicate names whenever their controls validate. A
 * BackgroundWorker started during filling asks the instrument side for virtual-mode file names and
 * binds them to the demo combo box once they arrive. OnOK validates the demo file name, then runs
 * each Save method in turn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// The OK button carries DialogResult.OK, so the form closes after OnOK unless OnOK resets
    /// DialogResult to None. Cancel and Help have CausesValidation off, so they work even while a
    /// control is showing a validation error.
    /// </summary>
    public class DetectorConfigTab : Form
    {
        #region Fields and Constants

        #region Detector Signals tab

        /// <summary>
        /// Gives the positions of the subitems in a signal row. The first three values line up with
        /// the entries of s_SignalColumnsInfo, and TotalColumns equals their count, 3.
        /// </summary>
        private enum ColumnIndex
        {
            Name,
            Unit,
            Factor,
            TotalColumns
        };

        /// <summary>
        /// Maps each signal column's header text to its width in pixels. FillSignalColumnsHeader
        /// adds the columns in enumeration order. Count (3) also sizes the per-row array in
        /// FillSignalPage, and GetChannelParams fills only an array of exactly that length.
        /// </summary>
        private static readonly Dictionary<string, int> s_SignalColumnsInfo = new Dictionary<string, int>
                                                                                  {
                                                                                      {
                                                                                          Resources.SignalName, 120
                                                                                      },
                                                                                      {
                                                                                          Resources.SignalUnit, 100
                                                                                      },
                                                                                      {
                                                                                          Resources.SignalFactor, 100
                                                                                      }
                                                                                  };

        #endregion

        #region Virtual Mode tab

        /// <summary>
        /// Receives the upper-cased names gathered by ValidateNonDuplicateNames plus this
        /// detector's node. It returns true when any of them clashes with a name configured
        /// elsewhere.
        /// </summary>
        public delegate bool HasDuplicateName(IEnumerable<string> names, ConfigNode filter);

        /// <summary>
        /// Wraps one demo file name so the combo box can bind with DisplayMember "Name". Equals
        /// compares names ignoring case in the current culture, so the Contains and IndexOf calls
        /// in GetVirtualModeFilesCompleted treat "Demo.x" and "demo.X" as the same file.
        /// </summary>
        private class VirtualFile
        {
            private string m_Name;

            public VirtualFile(string name)
            {
                m_Name = name;
            }

            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }

            public override bool Equals(object obj)
            {
                var file = obj as VirtualFile;
                if (file == null)
                {
                    return false;
                }
                if (String.Equals(file.Name, Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// May be null; the external duplicate check in ValidateNonDuplicateNames is then skipped.
        /// </summary>
        private readonly HasDuplicateName m_HasDupicateName;
        /// <summary>
        /// Stays null until GetVirtualModeFilesCompleted succeeds. After that it is the combo box's
        /// data source, so items added to it appear in the drop-down.
        /// </summary>
        private BindingList<VirtualFile> m_VirtualFileList;

        #endregion

        #region Misc.

        /// <summary>
        /// Used only by GetVirtualModeFiles. When it is null the worker produces no result and the
        /// demo combo box stays unbound.
        /// </summary>
        private readonly IConfigSendReceive m_ConfigSendReceive;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl m_DetTabControl;
        private System.Windows.Forms.TabPage m_TabGeneral;
        private System.Windows.Forms.TabPage m_TabSignals;
        private System.Windows.Forms.TabPage m_TabAnalogOut;
        private System.Windows.Forms.Button m_ButtonOK;
        private System.Windows.Forms.Button m_ButtonCancel;
        private System.Windows.Forms.Label m_LabelDetectorName;
        private System.Windows.Forms.TextBox m_TextBoxDetectorName;
        private System.Windows.Forms.Label m_LabelSerialNumber;
        private System.Windows.Forms.TextBox m_TextBoxSerialNumber;
        private CheckBoxesListView m_ListViewAnalogOut;
        private ColumnHeader m_ColumnAnOutName;
        private CheckBoxesListView m_ListViewDetectorChannels;
        private System.Windows.Forms.ComboBox m_ComboLinkToPump;
        private System.Windows.Forms.Label m_LabelLinkToPump;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TabPage m_TabTrend;
        private System.Windows.Forms.Label m_LabelTrendSeconds;
        private System.Windows.Forms.NumericUpDown m_NumericUpDownTrendSeconds;
        private System.Windows.Forms.Label m_LabelTrendPlus;
        private System.Windows.Forms.ComboBox m_ComboBoxTrendTime;
        private System.Windows.Forms.Label m_LabelTrendRecord;
        private RichTextBox richTextBox1;
        private ErrorProvider m_ErrorProvider;
        private TabPage m_TabDemoChromatogram;
        private CheckBox m_CheckBoxDemoChromatogram;
        private ComboBox m_ComboBoxDemoChromatogram;

        /// <summary>
        /// Opens help for the topic chosen by GetCurrentHelpTopic, from both the Help button and
        /// the title-bar help request.
        /// </summary>
        private readonly HelpManager m_HelpManager = new HelpManager();
        private Button m_ButtonHelp;
        /// <summary>
        /// Supports cancellation. DoWork runs GetVirtualModeFiles off the UI thread, and
        /// RunWorkerCompleted runs GetVirtualModeFilesCompleted on the UI thread.
        /// </summary>
        private BackgroundWorker m_VirtualModeWorker;
        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the collaborators and the name; no control gets a value until FillPages is
        /// called.
        /// </summary>
        public DetectorConfigTab(
            IConfigDriverExchange configDriverExchange,
            ConfigNode detectorNode,
            string name,
            ConfigManager configManager,
            HasDuplicateName hasDuplicateName,
            IConfigSendReceive configSendReceive)
        {
            // Must run first: the Fill and Save methods, and the event wiring, all rely on the
            // controls created here.
            InitializeComponent();

            ConfigDriverExchange = configDriverExchange;
            DetectorNode = detectorNode;
            ConfigManager = configManager;
            DetectorName = name;
            m_HasDupicateName = hasDuplicateName;
            m_ConfigSendReceive = configSendReceive;
        }

        private IConfigDriverExchange ConfigDriverExchange { get; set; }
        private ConfigNode DetectorNode { get; set; }
        private ConfigManager ConfigManager { get; set; }

        #endregion

        #region Fill Dialog Pages

        /// <summary>
        /// When true, the general page shows the pump flow port link, and SaveGeneralPage writes
        /// the chosen link back.
        /// </summary>
        public bool PumpFlowPortUser { get; set; }

        /// <summary>
        /// Holds the name passed to the constructor until OK is accepted, then holds the edited
        /// text-box value for the caller to read.
        /// </summary>
        public string DetectorName { get; private set; }

        /// <summary>
        /// Set by the caller before FillPages and replaced with the edited text on OK.
        /// </summary>
        public string DetectorSerialNumber { get; set; }

        /// <summary>
        /// When true, the demo combo box becomes a pick-only list, the check box gets a different
        /// label, and OnOK skips demo file name validation.
        /// </summary>
        public bool SimulationMode { get; set; }

        /// <summary>
        /// Used as the title of the overwrite question shown by ValidDemoFileName.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Given without the leading dot; GetDemoFileName adds "." itself.
        /// </summary>
        public string DemoFileExtension { get; set; }

        /// <summary>
        /// Call once: every Fill method appends columns or items, and starting the worker a second
        /// time while it is still busy throws InvalidOperationException.
        /// </summary>
        public void FillPages()
        {
            FillGeneralPage();
            FillSignalPage();
            FillAnalogOutPage();
            FillTrendPage();
            FillDemoChromatogramPage();
        }

        /// <summary>
        /// Fill general page with the name and the serial number of the detector
        /// </summary>
        private void FillGeneralPage()
        {
            // Both text boxes take the property values, so the properties must be set before
            // FillPages.
            m_TextBoxDetectorName.Text = DetectorName;
            m_TextBoxSerialNumber.Text = DetectorSerialNumber;

            if (PumpFlowPortUser)
            {
                string flowPorts;
                // The flow port names come back as a single string in the out argument, and that
                // string is passed on unchanged to the filter and the combo-filling helper.
                ConfigDriverExchange.GetPortNames(PortTypes.Flow, out flowPorts);
                m_LabelLinkToPump.Show();
                m_ComboLinkToPump.Show();

                // The driver exchange object is tried as an IConfigSendReceive. When no unit set
                // is returned, the full port list is shown without filtering.
                int? unitSet = ConfigHelper.GetUnitSet(ConfigDriverExchange as IConfigSendReceive);
                if (unitSet != null)
                {
                    ConfigDriverExchange.FilterSuitablePorts(flowPorts, ref flowPorts, unitSet.Value);
                }

                ConfigHelper.FillPumpFlowPortComboBox(m_ComboLinkToPump, string.Empty, flowPorts);
                // The current link is read from the configuration, falling back to the no-link
                // string when none is stored.
                m_ComboLinkToPump.Text = ConfigManager.GetNodeValue(ConfigNode.Detectors, DetectorNode,
                                                                           ConfigNode.PumpFlowPortLink, ConfigNode.Name,
                                                                           SharedHelper.GetNoLinkString());
            }
            else
            {
                m_LabelLinkToPump.Hide();
                m_ComboLinkToPump.Hide();
            }
        }

        private void FillSignalPage()
        {
            FillSignalColumnsHeader();
            // Only these detector kinds get signal rows; any other node leaves the list empty.
            // SaveSignalPage has the same case list, so nothing is written for those nodes either.
            switch (DetectorNode)
            {
                case ConfigNode.CD:
                case ConfigNode.CD2:
                case ConfigNode.ED:
                case ConfigNode.ED2:
                case ConfigNode.QD:

                    // One array is reused for every row. The ListViewItem constructor builds its
                    // subitems from the array's strings, so overwriting the array for the next
                    // channel leaves earlier rows unchanged.
                    var channelParams = new string[s_SignalColumnsInfo.Count]; //Signal Name, Unit, Factor
                    // The enumeration order of these channel nodes fixes the row order.
                    // SaveSignalPage maps row i back to channel i with ElementAt, so both sides
                    // must keep the same order.
                    foreach (ConfigNode channel in DetectorConstants.DetectorConfigNodes[DetectorNode])
                    {
                        GetChannelParams(DetectorNode, channel, ref channelParams);

                        var item = new ListViewItem(channelParams) { Checked = ConfigManager.IsChecked(ConfigNode.Detectors, DetectorNode, channel) };

                        m_ListViewDetectorChannels.Items.Add(item);
                    }

                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Fills name, unit and factor for one channel, using the ChannelsDefault entries when the
        /// configuration holds no value. The factor is stored in the invariant culture; for
        /// example, a stored "2.500" is parsed to 2.5 and shown as "2.5" or "2,5" depending on the
        /// UI culture.
        /// </summary>
        private void GetChannelParams(ConfigNode detectorNode, ConfigNode channelNode, ref string[] channelParams)
        {
            if (channelParams.Length == 3)
            {
                channelParams[0] = ConfigManager.GetNodeValue(ConfigNode.Detectors, detectorNode, channelNode, ConfigNode.Name,
                                                              DetectorConstants.ChannelsDefault[channelNode].Name);
                channelParams[1] = ConfigManager.GetNodeValue(ConfigNode.Detectors, detectorNode, channelNode, ConfigNode.Unit,
                                                              DetectorConstants.ChannelsDefault[channelNode].Unit);
                var adcFactor = ConfigManager.GetNodeValue(ConfigNode.Detectors, detectorNode, channelNode,
                                                           ConfigNode.Factor,
                                                           DetectorConstants.ChannelsDefault[channelNode].Factor.ToString(
                                                               "F3", CultureInfo.InvariantCulture));
                // Convert.ToSingle throws FormatException if the stored factor is not a number in
                // invariant format.
                channelParams[2] = Convert.ToSingle(adcFactor, CultureInfo.InvariantCulture).ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Adds one column per dictionary entry, so calling it twice doubles the headers.
        /// </summary>
        private void FillSignalColumnsHeader()
        {
            foreach (KeyValuePair<string, int> pair in s_SignalColumnsInfo)
            {
                var columnHeader = new ColumnHeader { Text = pair.Key, Width = pair.Value };
                m_ListViewDetectorChannels.Columns.Add(columnHeader);
            }
        }

        /// <summary>
        /// Creates the single analog-out row that SaveAnalogOutPage and its double-click handler
        /// reach through Items[0].
        /// </summary>
        private void FillAnalogOutPage()
        {
            var item = new ListViewItem(ConfigManager.GetAnalogOutName(DetectorNode, ConfigNode.AnalogOut))
                           {
                               Checked = ConfigManager.IsChecked(ConfigNode.Detectors, DetectorNode, ConfigNode.AnalogOut)
                           };
            m_ListViewAnalogOut.Items.Add(item);
        }

        /// <summary>
        /// Fill trend page with the combo box items and the time in seconds,
        /// and the current trend settings.
        /// </summary>
        private void FillTrendPage()
        {
            // SelectedIndex is set below straight from the TrendFunction value, so item i must
            // stand for enum value i. The first item shows a time formatted from 0.
            m_ComboBoxTrendTime.Items.Add(string.Format(CultureInfo.CurrentCulture, Resources.TrendTimeFormat, 0f));
            m_ComboBoxTrendTime.Items.Add(Resources.TrendProgramStart);
            m_ComboBoxTrendTime.Items.Add(Resources.TrendAcquisitionOn);
            m_ComboBoxTrendTime.Items.Add(Resources.TrendAcquisitionOff);

            TrendFunction trendFunc = ConfigManager.GetDetectorTrendFunction(DetectorNode);
            // The handler is attached before SelectedIndex is set, so the seconds controls already
            // get the visibility that matches the stored choice when the page first shows.
            m_ComboBoxTrendTime.SelectedIndexChanged += OnComboBoxTrendTimeSelectedIndexChanged;
            // Nothing has no entry in the list, so it is shown as TimeZero, and saving then stores
            // TimeZero's index.
            if (TrendFunction.Nothing == trendFunc)
            {
                trendFunc = TrendFunction.TimeZero;
            }
            m_ComboBoxTrendTime.SelectedIndex = (int)trendFunc;

            int seconds = ConfigManager.GetDetectorTrendSeconds(DetectorNode);
            // NumericUpDown.Value throws ArgumentOutOfRangeException if the stored seconds lie
            // outside 0 to 6000, the Maximum set in InitializeComponent.
            m_NumericUpDownTrendSeconds.Value = seconds;
        }

        /// <summary>
        /// Fill Demo Chromatogram Page with the Checkbox and the combobox items
        /// </summary>
        private void FillDemoChromatogramPage()
        {
            // In simulation mode the combo box only allows picking from the list delivered by the
            // worker, not typing a new name.
            if (SimulationMode)
            {
                m_ComboBoxDemoChromatogram.DropDownStyle = ComboBoxStyle.DropDownList;
                m_CheckBoxDemoChromatogram.Text = Resources.ReadDemoChromatogram;
            }
            
            //background worker for VirtualMode
            m_VirtualModeWorker.RunWorkerAsync();

            // The worker has already been started at this point, but its file list arrives later,
            // so the check state and enabled state below are set without waiting for it.
            m_CheckBoxDemoChromatogram.Checked = ConfigManager.GetDetectorDemoState(DetectorNode);
            m_ComboBoxDemoChromatogram.Enabled = m_CheckBoxDemoChromatogram.Checked;
        }

        #endregion

        #region Set display depending on selected value

        /// <summary>
        /// Index 3 is the fourth item added in FillTrendPage (acquisition off). For that choice the
        /// seconds offset is hidden; for indices 0 to 2 the box and its labels are shown.
        /// </summary>
        private void OnComboBoxTrendTimeSelectedIndexChanged(object sender, EventArgs e)
        {
            bool visibility = !(3 == m_ComboBoxTrendTime.SelectedIndex);
            m_NumericUpDownTrendSeconds.Visible = visibility;
            m_LabelTrendPlus.Visible = visibility;
            m_LabelTrendSeconds.Visible = visibility;
        }

        #endregion

        #region Page changes on editing event

        /// <summary>
        /// Also reached through F2 from OnListDetChannelsKeyDown. Only the first selected row is
        /// edited, and the row is changed only when the dialog returns OK.
        /// </summary>
        private void OnListViewChannelDoubleClick(object sender, EventArgs e)
        {
            if (m_ListViewDetectorChannels.SelectedItems.Count == 0)
            {
                return;
            }

            ListViewItem selectedItem = m_ListViewDetectorChannels.SelectedItems[0];

            switch (DetectorNode)
            {
                case ConfigNode.CD:
                case ConfigNode.CD2:
                case ConfigNode.QD:
                    // The CD dialog receives the whole row and returns name, unit and numeric
                    // factor, which are written back into the same row.
                    using (var dlg = new CdChannelDialog(selectedItem))
                    {
                        if (DialogResult.OK == dlg.ShowDialog())
                        {
                            selectedItem.SubItems[(int) ColumnIndex.Name].Text = dlg.ChannelName;
                            selectedItem.SubItems[(int)ColumnIndex.Unit].Text = dlg.Unit;
                            // The factor is shown with three decimals in the UI culture, for
                            // example 2.5 becomes "2.500" or "2,500". SaveSignalPage stores it
                            // in the invariant culture.
                            selectedItem.SubItems[(int) ColumnIndex.Factor].Text = dlg.Factor.ToString("F3",CultureInfo.CurrentCulture);
                        }
                    }
                    break;

                case ConfigNode.ED:
                case ConfigNode.ED2:
                    // A signal's DCAmp row (0 main, 1 total) and IntAmp row (2, 3) are edited together.
                    ListViewItem dcItem = m_ListViewDetectorChannels.Items[selectedItem.Index % 2];
                    ListViewItem iaItem = m_ListViewDetectorChannels.Items[selectedItem.Index % 2 + 2];
                    // The ED dialog gets a five-field item: the selected name, then the IntAmp
                    // unit and factor, then the DCAmp unit and factor. Only the selected row's
                    // name changes, while units and factors go to both rows of the pair whichever
                    // row was clicked.
                    using (var dlg = new EdChannelDialog(new ListViewItem(new[] { selectedItem.Text, iaItem.SubItems[1].Text,
                        iaItem.SubItems[2].Text, dcItem.SubItems[1].Text, dcItem.SubItems[2].Text })))
                    {
                        if (DialogResult.OK == dlg.ShowDialog())
                        {
                            selectedItem.Text = dlg.ChannelName;
                            iaItem.SubItems[1].Text = dlg.IaUnit;
                            iaItem.SubItems[2].Text = dlg.IaFactor.ToString("F3", CultureInfo.CurrentCulture);
                            dcItem.SubItems[1].Text = dlg.DcUnit;
                            dcItem.SubItems[2].Text = dlg.DcFactor.ToString("F3", CultureInfo.CurrentCulture);
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Renames the single analog-out row through a device name dialog; F2 leads here as well.
        /// </summary>
        private void OnListViewAnalogOutDoubleClick(object sender, EventArgs e)
        {
            if (m_ListViewAnalogOut.SelectedItems.Count == 0)
            {
                return;
            }

            ListViewItem selectedItem = m_ListViewAnalogOut.SelectedItems[0];

            using (var dlg = new DeviceNameDialog(selectedItem.Text))
            {
                if (DialogResult.OK == dlg.ShowDialog())
                {
                    selectedItem.Text = dlg.DeviceName;
                }
            }
        }

        #endregion

        #region Save changes on OK

        /// <summary>
        /// Demo file name validation runs only for a non-simulated detector with the demo box
        /// checked. On failure the error is shown, DialogResult is reset so the form stays open,
        /// and nothing is saved.
        /// </summary>
        private void OnOK(object sender, EventArgs e)
        {
            if (!SimulationMode && m_CheckBoxDemoChromatogram.Checked)
            {
                string invalidFileNameMsg = ValidDemoFileName(m_ComboBoxDemoChromatogram.Text);
                // ValidDemoFileName returns an empty string for an acceptable name and a message
                // otherwise.
                if (string.IsNullOrEmpty(invalidFileNameMsg)) //no error, Save page
                {
                    m_ErrorProvider.SetError(m_ComboBoxDemoChromatogram, string.Empty);
                }
                else
                {
                    m_ErrorProvider.SetError(m_ComboBoxDemoChromatogram, invalidFileNameMsg);
                    //Dialog result must be set to None, otherwise dialog will be closed upon return 
                    DialogResult = DialogResult.None;
                    return;
                }
            }

            // The Save methods write straight into ConfigManager. Closing with Cancel never
            // reaches them, so the configuration stays as it was.
            SaveGeneralPage();
            SaveSignalPage();
            SaveAnalogOutPage();
            SaveTrendPage();
            SaveDemoChromatogramPage();
        }

        /// <summary>
        /// Copies the edited name and serial number into the public properties for the caller. The
        /// pump link is written only when the link controls were shown.
        /// </summary>
        private void SaveGeneralPage()
        {
            DetectorName = m_TextBoxDetectorName.Text;
            DetectorSerialNumber = m_TextBoxSerialNumber.Text;

            if (PumpFlowPortUser)
            {
                ConfigManager.SetNodeValue(ConfigNode.Detectors, DetectorNode,
                                           ConfigNode.PumpFlowPortLink, ConfigNode.Name, m_ComboLinkToPump.Text);
            }
        }

        /// <summary>
        /// Writes each row back to the channel at the same position. The factor text is parsed in
        /// the UI culture and stored in the invariant culture; for example, "2,500" under a comma
        /// culture is stored as "2.5".
        /// </summary>
        private void SaveSignalPage()
        {
            switch (DetectorNode)
            {
                case ConfigNode.CD:
                case ConfigNode.CD2:
                case ConfigNode.ED:
                case ConfigNode.ED2:
                case ConfigNode.QD:

                    for (int index = 0; index < m_ListViewDetectorChannels.Items.Count; index++)
                    {
                        ConfigNode channel = DetectorConstants.DetectorConfigNodes[DetectorNode].ElementAt(index);

                        ConfigManager.SetNodeValue(ConfigNode.Detectors, DetectorNode, channel,
                                                   ConfigNode.Name,
                                                   m_ListViewDetectorChannels.Items[index].SubItems[0].Text);
                        ConfigManager.SetNodeValue(ConfigNode.Detectors, DetectorNode, channel,
                                                   ConfigNode.Unit,
                                                   m_ListViewDetectorChannels.Items[index].SubItems[1].Text);
                        // Convert.ToSingle throws FormatException if the cell holds text that is
                        // not a number in the current culture.
                        ConfigManager.SetNumericNodeValue(ConfigNode.Detectors, DetectorNode, channel,
                                                          ConfigNode.Factor,
                                                          Convert.ToSingle(m_ListViewDetectorChannels.Items[index].SubItems[2].Text,
                                                              CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture));
                        ConfigManager.SetChecked(ConfigNode.Detectors, DetectorNode, channel,
                                                 m_ListViewDetectorChannels.Items[index].Checked);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Relies on the single row created by FillAnalogOutPage.
        /// </summary>
        private void SaveAnalogOutPage()
        {
            ConfigManager.SetChecked(ConfigNode.Detectors, DetectorNode, ConfigNode.AnalogOut,
                                     m_ListViewAnalogOut.Items[0].Checked);
            ConfigManager.SetNodeValue(ConfigNode.Detectors, DetectorNode, ConfigNode.AnalogOut, ConfigNode.Name,
                                       m_ListViewAnalogOut.Items[0].Text);
        }

        /// <summary>
        /// F2 edits the selected channel just like a double-click. Setting Handled stops further
        /// processing of the key.
        /// </summary>
        private void OnListDetChannelsKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                OnListViewChannelDoubleClick(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stores the selected index as the trend record and the seconds value. The seconds are
        /// saved even when they are hidden because acquisition-off is chosen.
        /// </summary>
        private void SaveTrendPage()
        {
            int selectedIndex = m_ComboBoxTrendTime.SelectedIndex;
            // The selected index is saved as the trend record, which relies on the same item order
            // as TrendFunction. Reordering the items added in FillTrendPage changes what is stored.
            ConfigManager.SetDetectorTrendRecord(DetectorNode, selectedIndex.ToString());
            // The decimal value is cast to int, and the control allows whole numbers from 0 to
            // 6000.
            int trendSeconds = (int) m_NumericUpDownTrendSeconds.Value;
            ConfigManager.SetDetectorTrendSeconds(DetectorNode, trendSeconds.ToString());
        }

        /// <summary>
        /// Both the check state and the file name are saved, even when the box is unchecked.
        /// </summary>
        private void SaveDemoChromatogramPage()
        {
            ConfigManager.SetDetectorDemoChecked(DetectorNode, m_CheckBoxDemoChromatogram.Checked);
            ConfigManager.SetDetectorDemoFile(DetectorNode, GetDemoFileName());
        }

        /// <summary>
        /// SCS dialog saves only the plain file names. Adding the extension is 
        /// responsibility of the dialog.
        /// </summary>
        private string GetDemoFileName()
        {
            // Example with extension "ICS4000": "run1" becomes "run1.ICS4000", and "run1.ICS4000"
            // is kept as is. Any text containing '+' becomes an empty string, and an empty name
            // never gets an extension. With no extension set, the text is returned unchanged apart
            // from the '+' rule.
            bool addExtension = !String.IsNullOrEmpty(DemoFileExtension);
            string demoFileName = m_ComboBoxDemoChromatogram.Text;
            if (demoFileName.Contains('+'))
            {
                demoFileName = String.Empty;
            }
            string extension = "." + DemoFileExtension;
            int extensionIndex = demoFileName.LastIndexOf(extension);
            if (addExtension)
            {
                // The extension counts only when it ends the name, so "a.ICS4000.bak" becomes
                // "a.ICS4000.bak.ICS4000".
                if (extensionIndex == -1 || extensionIndex != (demoFileName.Length - extension.Length))
                {
                    if (!String.Empty.Equals(demoFileName))
                    {
                        demoFileName += extension;
                    }
                }
            }
            return demoFileName;
        }
        #endregion

        #region Validation

        /// <summary>
        /// Opens the analog-out rename dialog on F2, as a double-click does.
        /// </summary>
        private void OnListAnalogOutKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                OnListViewAnalogOutDoubleClick(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Both list views share this handler, so leaving either list runs the full duplicate
        /// check.
        /// </summary>
        private void OnListViewValidating(object sender, CancelEventArgs e)
        {
            ValidateNonDuplicateNames(sender, e);
        }

        /// <summary>
        /// Clears the error icon from whichever control has just passed validation.
        /// </summary>
        private void OnValidated(object sender, EventArgs e)
        {
            m_ErrorProvider.SetError(sender as Control, string.Empty);
        }

        /// <summary>
        /// Device name rules are checked first and the duplicate check runs afterwards. Either one
        /// may cancel validation and keep focus in the text box.
        /// </summary>
        private void OnTextBoxDetNameValidating(object sender, CancelEventArgs e)
        {
            ConfigHelper.ValidateDeviceNameControl(sender as Control, e, m_ErrorProvider);

            ValidateNonDuplicateNames(sender, e); //and avoid duplicate names
        }

        /// <summary>
        /// Names are compared upper-cased in the invariant culture, so "Signal" and "SIGNAL" clash.
        /// The checks run in order: channel names among themselves, analog-out names among
        /// themselves, then all of those together with the detector name, and last the external
        /// delegate. The error icon goes on the control being validated, which may not be the
        /// control holding the duplicate.
        /// </summary>
        private void ValidateNonDuplicateNames(object sender, CancelEventArgs e)
        {
            var errorControl = (Control) sender;

            // Check duplication in the channel names in the det config
            IEnumerable<string> names = m_ListViewDetectorChannels.Items.Cast<ListViewItem>()
                .Select(item => item.SubItems[(int) ColumnIndex.Name].Text.ToUpper(CultureInfo.InvariantCulture));
            // The query is lazy and runs again for each use. Its distinct count is lower than the
            // row count when two channel names differ only in case.
            if (m_ListViewDetectorChannels.Items.Count != names.Distinct().Count())
            {
                m_ErrorProvider.SetError(errorControl, Resources.DuplicateChannelName);
                e.Cancel = true;
                return;
            }

            // Copies the channel names into a list, because names is reassigned to the analog-out
            // query below.
            var allNames = new List<string>(names);

            // Uses the first subitem of each analog-out row, which is the row text set from the
            // configuration or the rename dialog.
            names = m_ListViewAnalogOut.Items.Cast<ListViewItem>()
                .Select(item => item.SubItems[(int) ColumnIndex.Name].Text.ToUpper(CultureInfo.InvariantCulture));

            // Check duplication in the analog out names
            if (m_ListViewAnalogOut.Items.Count != names.Distinct().Count())
            {
                m_ErrorProvider.SetError(errorControl, Resources.DuplicateAnalogOutName);
                e.Cancel = true;
                return;
            }

            allNames.AddRange(names);
            // Including the detector name means a channel named "cd" is rejected on a detector
            // named "CD".
            allNames.Add(m_TextBoxDetectorName.Text.ToUpper(CultureInfo.InvariantCulture));

            // Catches clashes across the groups, such as a channel and an analog output with the
            // same name, which the per-group checks above cannot see.
            if (allNames.Count() > allNames.Distinct().Count())
            {
                m_ErrorProvider.SetError(errorControl, Resources.DuplicateNamePleaseRename);
                e.Cancel = true;
                return;
            }

            // Check duplication in the device names in other dialogs
            if (m_HasDupicateName != null)
            {
                // The delegate receives the same combined list, detector name included.
                if (m_HasDupicateName(allNames, DetectorNode))
                {
                    m_ErrorProvider.SetError(errorControl, Resources.DuplicateName);
                    e.Cancel = true;
                }
            }
        }

        #endregion

        #region Virtual mode

        /// <summary>
        /// Runs on the worker thread. It sends "GetVirtualModeFiles", the delimiter and the
        /// detector node name, then reads each VirtualModeFiles/File/Name element of the XML reply
        /// into a new binding list. A null reply gives an empty list. Malformed XML, or a File
        /// element without Name, throws; the exception reaches the completion handler as e.Error.
        /// </summary>
        private void GetVirtualModeFiles(object sender, DoWorkEventArgs e)
        {
            if (m_ConfigSendReceive != null)
            {
                var worker = sender as BackgroundWorker;
                string receivedString;
                var virtualModeFiles = new BindingList<VirtualFile>();
                var xmlDoc = new XmlDocument();

                string sendString = "GetVirtualModeFiles" + CommonConstants.Delimiter
                    + DetectorNode.ToString();

                m_ConfigSendReceive.SendReceive(sendString, out receivedString);

                //check to see if the thread has been cancelled 
                //especially, before continuing with the list update 
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                }
                if (receivedString != null)
                {
                    xmlDoc.LoadXml(receivedString);
                    foreach (XmlNode file in xmlDoc.SelectNodes("VirtualModeFiles/File"))
                    {
                        XmlNode xmlFileName = file.SelectSingleNode("Name");
                        virtualModeFiles.Add(new VirtualFile(xmlFileName.InnerText));
                    }
                }
                // The list is handed over through e.Result, and only the completion handler on the
                // UI thread binds it to the combo box.
                e.Result = virtualModeFiles; 
            }
        }

        /// <summary>
        /// Binds the list and selects the saved demo file, adding it first if the reply did not
        /// contain it. When nothing is saved and the reply was empty, a default name built from the
        /// node is added and selected. A cancelled or failed run leaves the combo box unbound.
        /// </summary>
        private void GetVirtualModeFilesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == false && e.Error == null)
            {
                if (e.Result != null)
                {
                    m_VirtualFileList = e.Result as BindingList<VirtualFile>;

                    //bind the list to combo box
                    m_ComboBoxDemoChromatogram.DataSource = m_VirtualFileList;
                    // Each entry is shown by its Name property.
                    m_ComboBoxDemoChromatogram.DisplayMember = "Name";

                    string currentFile = ConfigManager.GetDetectorDemoFile(DetectorNode);
                    if (currentFile.Length > 0)
                    {
                        var virtualFile = new VirtualFile(currentFile);
                        // Contains and IndexOf use VirtualFile.Equals, so a saved name matches an
                        // entry that differs only in case.
                        if (m_VirtualFileList.Count > 0 && m_VirtualFileList.Contains(virtualFile))
                        {
                            m_ComboBoxDemoChromatogram.SelectedIndex = m_VirtualFileList.IndexOf(virtualFile);
                        }
                        else
                        {
                            // Adding to the bound list adds the item to the combo box, so it can
                            // be selected on the next line.
                            m_VirtualFileList.Add(virtualFile);
                            m_ComboBoxDemoChromatogram.SelectedIndex = m_VirtualFileList.IndexOf(virtualFile);
                        }
                        return;
                    }

                    // Reached only when no demo file is stored; an empty reply then gets the
                    // default name.
                    if (m_VirtualFileList.Count == 0)
                    {
                        var virtualFile = new VirtualFile("demo" + DetectorNode.ToString() + ".ICS4000");
                        m_VirtualFileList.Add(virtualFile);
                        m_ComboBoxDemoChromatogram.SelectedIndex = m_VirtualFileList.IndexOf(virtualFile);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the combo box editable only while the demo box is checked.
        /// </summary>
        private void OnCheckBoxDemoChromatogramChanged(object sender, EventArgs e)
        {
            m_ComboBoxDemoChromatogram.Enabled = m_CheckBoxDemoChromatogram.Checked;
        }

        private void OnComboBoxDemoChromatogramValidated(object sender, EventArgs e)
        {
            m_ErrorProvider.SetError(sender as Control, string.Empty);
        }

        private void OnComboBoxDemoChromatogramValidating(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Returns an empty string when the name is acceptable, otherwise the message to show.
        /// Names containing a path separator are rejected. When the file already exists the user is
        /// asked, with No as the default; answering No refocuses the combo box and rejects the
        /// name. Invalid path characters or an overlong path produce the invalid-name message.
        /// </summary>
        private string ValidDemoFileName(string demoFileName)
        {
            try
            {
                if (demoFileName.Contains("\\") || demoFileName.Contains("/")) 
                {
                    return Resources.DemolModeFileContainsSeparator;
                }
                if (new FileInfo(SharedHelper.GetDemoFileFullName(demoFileName)).Exists)
                {
                    if (MessageBox.Show(Resources.VirtualModeFileExists, Caption,
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                        MessageBoxDefaultButton.Button2) == DialogResult.No)
                    {
                        m_ComboBoxDemoChromatogram.Focus();
                        return Resources.FileExists;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
                {
                    return Resources.DemoModeFileInvalid;
                }
            }
            return String.Empty;
        }
        #endregion

        #region Help button support

        /// <summary>
        /// Maps the selected tab by its control Name as set in InitializeComponent. A tab with any
        /// other name falls back to the general topic.
        /// </summary>
        HelpTopics.TopicId GetCurrentHelpTopic()
        {
            HelpTopics.TopicId helpTopic;

            switch (m_DetTabControl.SelectedTab.Name)
            {
                case "m_TabGeneral":
                    helpTopic = HelpTopics.TopicId.InstrumentConfigGeneral;
                    break;

                case "m_TabSignals":
                    helpTopic = HelpTopics.TopicId.InstrumentConfigSignals;
                    break;

                case "m_TabAnalogOut":
                    helpTopic = HelpTopics.TopicId.InstrumentConfigAnalogOut;
                    break;

                case "m_TabTrend":
                    helpTopic = HelpTopics.TopicId.InstrumentConfigTrend;
                    break;

                case "m_TabDemoChromatogram":
                    helpTopic = HelpTopics.TopicId.InstrumentConfigDemoChromatogram;
                    break;

                default:
                    helpTopic = HelpTopics.TopicId.InstrumentConfigGeneral;
                    break;
            }

            return helpTopic;
        }

        /// <summary>
        /// Uses the topic of the tab currently shown.
        /// </summary>
        void OnButtonHelpClick(object sender, EventArgs e)
        {
            //use helpTopic to display help as the picture in the cube on the 'Help' button
            m_HelpManager.CallHelpSystem(Handle, GetCurrentHelpTopic());
        }

        /// <summary>
        /// The title-bar help request opens the same topic as the Help button.
        /// </summary>
        void OnHelpRequested(object sender, HelpEventArgs hlpevent)
        {
            //display help as the picture in the cube on the title bar
            m_HelpManager.CallHelpSystem(Handle, GetCurrentHelpTopic());
        }
        #endregion
        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components holds the ErrorProvider created in InitializeComponent.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Windows designer generated method.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "By design")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Windows Designer generated method")]
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(DetectorConfigTab));
            m_DetTabControl = new TabControl();
            m_TabGeneral = new TabPage();
            m_ComboLinkToPump = new ComboBox();
            m_LabelLinkToPump = new Label();
            m_TextBoxSerialNumber = new TextBox();
            m_LabelSerialNumber = new Label();
            m_TextBoxDetectorName = new TextBox();
            m_LabelDetectorName = new Label();
            m_TabSignals = new TabPage();
            label2 = new Label();
            label1 = new Label();
            m_ListViewDetectorChannels = new CheckBoxesListView();
            m_TabAnalogOut = new TabPage();
            label4 = new Label();
            label3 = new Label();
            m_ListViewAnalogOut = new CheckBoxesListView();
            m_ColumnAnOutName = new ColumnHeader();
            m_TabTrend = new TabPage();
            richTextBox1 = new RichTextBox();
            m_LabelTrendSeconds = new Label();
            m_NumericUpDownTrendSeconds = new NumericUpDown();
            m_LabelTrendPlus = new Label();
            m_ComboBoxTrendTime = new ComboBox();
            m_LabelTrendRecord = new Label();
            m_TabDemoChromatogram = new TabPage();
            m_ComboBoxDemoChromatogram = new ComboBox();
            m_CheckBoxDemoChromatogram = new CheckBox();
            m_ButtonOK = new Button();
            m_ButtonCancel = new Button();
            m_ErrorProvider = new ErrorProvider(components);
            m_ButtonHelp = new Button();
            m_VirtualModeWorker = new BackgroundWorker();
            m_DetTabControl.SuspendLayout();
            m_TabGeneral.SuspendLayout();
            m_TabSignals.SuspendLayout();
            m_TabAnalogOut.SuspendLayout();
            m_TabTrend.SuspendLayout();
            ((ISupportInitialize)(m_NumericUpDownTrendSeconds)).BeginInit();
            m_TabDemoChromatogram.SuspendLayout();
            ((ISupportInitialize)(m_ErrorProvider)).BeginInit();
            SuspendLayout();
            // 
            // m_DetTabControl
            // 
            m_DetTabControl.Controls.Add(m_TabGeneral);
            m_DetTabControl.Controls.Add(m_TabSignals);
            m_DetTabControl.Controls.Add(m_TabAnalogOut);
            m_DetTabControl.Controls.Add(m_TabTrend);
            m_DetTabControl.Controls.Add(m_TabDemoChromatogram);
            resources.ApplyResources(m_DetTabControl, "m_DetTabControl");
            m_DetTabControl.Name = "m_DetTabControl";
            m_DetTabControl.SelectedIndex = 0;
            // 
            // m_TabGeneral
            // 
            m_TabGeneral.Controls.Add(m_ComboLinkToPump);
            m_TabGeneral.Controls.Add(m_LabelLinkToPump);
            m_TabGeneral.Controls.Add(m_TextBoxSerialNumber);
            m_TabGeneral.Controls.Add(m_LabelSerialNumber);
            m_TabGeneral.Controls.Add(m_TextBoxDetectorName);
            m_TabGeneral.Controls.Add(m_LabelDetectorName);
            resources.ApplyResources(m_TabGeneral, "m_TabGeneral");
            m_TabGeneral.Name = "m_TabGeneral";
            m_TabGeneral.UseVisualStyleBackColor = true;
            // 
            // m_ComboLinkToPump
            // 
            m_ComboLinkToPump.FormattingEnabled = true;
            resources.ApplyResources(m_ComboLinkToPump, "m_ComboLinkToPump");
            m_ComboLinkToPump.Name = "m_ComboLinkToPump";
            // 
            // m_LabelLinkToPump
            // 
            resources.ApplyResources(m_LabelLinkToPump, "m_LabelLinkToPump");
            m_LabelLinkToPump.Name = "m_LabelLinkToPump";
            // 
            // m_TextBoxSerialNumber
            // 
            resources.ApplyResources(m_TextBoxSerialNumber, "m_TextBoxSerialNumber");
            m_TextBoxSerialNumber.Name = "m_TextBoxSerialNumber";
            // 
            // m_LabelSerialNumber
            // 
            resources.ApplyResources(m_LabelSerialNumber, "m_LabelSerialNumber");
            m_LabelSerialNumber.Name = "m_LabelSerialNumber";
            // 
            // m_TextBoxDetectorName
            //
            resources.ApplyResources(m_TextBoxDetectorName, "m_TextBoxDetectorName");
            m_TextBoxDetectorName.Name = "m_TextBoxDetectorName";
            m_TextBoxDetectorName.Validating += OnTextBoxDetNameValidating;
            m_TextBoxDetectorName.Validated += OnValidated;
            // 
            // m_LabelDetectorName
            // 
            resources.ApplyResources(m_LabelDetectorName, "m_LabelDetectorName");
            m_LabelDetectorName.Name = "m_LabelDetectorName";
            // 
            // m_TabSignals
            // 
            m_TabSignals.Controls.Add(label2);
            m_TabSignals.Controls.Add(label1);
            m_TabSignals.Controls.Add(m_ListViewDetectorChannels);
            resources.ApplyResources(m_TabSignals, "m_TabSignals");
            m_TabSignals.Name = "m_TabSignals";
            m_TabSignals.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // m_ListViewDetectorChannels
            // 
            m_ListViewDetectorChannels.CheckBoxes = true;
            resources.ApplyResources(m_ListViewDetectorChannels, "m_ListViewDetectorChannels");
            m_ListViewDetectorChannels.Name = "m_ListViewDetectorChannels";
            m_ListViewDetectorChannels.UseCompatibleStateImageBehavior = false;
            m_ListViewDetectorChannels.View = View.Details;
            m_ListViewDetectorChannels.DoubleClick += OnListViewChannelDoubleClick;
            m_ListViewDetectorChannels.KeyDown += OnListDetChannelsKeyDown;
            m_ListViewDetectorChannels.Validating += OnListViewValidating;
            m_ListViewDetectorChannels.Validated += OnValidated;
            // 
            // m_TabAnalogOut
            // 
            m_TabAnalogOut.Controls.Add(label4);
            m_TabAnalogOut.Controls.Add(label3);
            m_TabAnalogOut.Controls.Add(m_ListViewAnalogOut);
            resources.ApplyResources(m_TabAnalogOut, "m_TabAnalogOut");
            m_TabAnalogOut.Name = "m_TabAnalogOut";
            m_TabAnalogOut.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            resources.ApplyResources(label4, "label4");
            label4.Name = "label4";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // m_ListViewAnalogOut
            // 
            m_ListViewAnalogOut.CheckBoxes = true;
            m_ListViewAnalogOut.Columns.AddRange(new ColumnHeader[] { m_ColumnAnOutName });
            resources.ApplyResources(m_ListViewAnalogOut, "m_ListViewAnalogOut");
            m_ListViewAnalogOut.Name = "m_ListViewAnalogOut";
            m_ListViewAnalogOut.UseCompatibleStateImageBehavior = false;
            m_ListViewAnalogOut.View = View.Details;
            m_ListViewAnalogOut.DoubleClick += OnListViewAnalogOutDoubleClick;
            m_ListViewAnalogOut.KeyDown += OnListAnalogOutKeyDown;
            m_ListViewAnalogOut.Validating += OnListViewValidating;
            m_ListViewAnalogOut.Validated += OnValidated;
            // 
            // m_ColumnAnOutName
            // 
            resources.ApplyResources(m_ColumnAnOutName, "m_ColumnAnOutName");
            // 
            // m_TabTrend
            // 
            m_TabTrend.Controls.Add(richTextBox1);
            m_TabTrend.Controls.Add(m_LabelTrendSeconds);
            m_TabTrend.Controls.Add(m_NumericUpDownTrendSeconds);
            m_TabTrend.Controls.Add(m_LabelTrendPlus);
            m_TabTrend.Controls.Add(m_ComboBoxTrendTime);
            m_TabTrend.Controls.Add(m_LabelTrendRecord);
            resources.ApplyResources(m_TabTrend, "m_TabTrend");
            m_TabTrend.Name = "m_TabTrend";
            m_TabTrend.UseVisualStyleBackColor = true;
            // 
            // richTextBox1
            // 
            resources.ApplyResources(richTextBox1, "richTextBox1");
            richTextBox1.Name = "richTextBox1";
            richTextBox1.ReadOnly = true;
            // 
            // m_LabelTrendSeconds
            // 
            resources.ApplyResources(m_LabelTrendSeconds, "m_LabelTrendSeconds");
            m_LabelTrendSeconds.Name = "m_LabelTrendSeconds";
            // 
            // m_NumericUpDownTrendSeconds
            // 
            resources.ApplyResources(m_NumericUpDownTrendSeconds, "m_NumericUpDownTrendSeconds");
            m_NumericUpDownTrendSeconds.Maximum = new decimal(new[] { 6000, 0, 0, 0 });
            m_NumericUpDownTrendSeconds.Name = "m_NumericUpDownTrendSeconds";
            // 
            // m_LabelTrendPlus
            // 
            resources.ApplyResources(m_LabelTrendPlus, "m_LabelTrendPlus");
            m_LabelTrendPlus.Name = "m_LabelTrendPlus";
            // 
            // m_ComboBoxTrendTime
            // 
            m_ComboBoxTrendTime.DropDownStyle = ComboBoxStyle.DropDownList;
            m_ComboBoxTrendTime.FormattingEnabled = true;
            resources.ApplyResources(m_ComboBoxTrendTime, "m_ComboBoxTrendTime");
            m_ComboBoxTrendTime.Name = "m_ComboBoxTrendTime";
            // 
            // m_LabelTrendRecord
            // 
            resources.ApplyResources(m_LabelTrendRecord, "m_LabelTrendRecord");
            m_LabelTrendRecord.Name = "m_LabelTrendRecord";
            // 
            // m_TabDemoChromatogram
            // 
            m_TabDemoChromatogram.Controls.Add(m_ComboBoxDemoChromatogram);
            m_TabDemoChromatogram.Controls.Add(m_CheckBoxDemoChromatogram);
            resources.ApplyResources(m_TabDemoChromatogram, "m_TabDemoChromatogram");
            m_TabDemoChromatogram.Name = "m_TabDemoChromatogram";
            m_TabDemoChromatogram.UseVisualStyleBackColor = true;
            // 
            // m_ComboBoxDemoChromatogram
            // 
            m_ComboBoxDemoChromatogram.FormattingEnabled = true;
            resources.ApplyResources(m_ComboBoxDemoChromatogram, "m_ComboBoxDemoChromatogram");
            m_ComboBoxDemoChromatogram.Name = "m_ComboBoxDemoChromatogram";
            m_ComboBoxDemoChromatogram.Validating += OnComboBoxDemoChromatogramValidating;
            m_ComboBoxDemoChromatogram.Validated += OnComboBoxDemoChromatogramValidated;
            // 
            // m_CheckBoxDemoChromatogram
            // 
            resources.ApplyResources(m_CheckBoxDemoChromatogram, "m_CheckBoxDemoChromatogram");
            m_CheckBoxDemoChromatogram.Name = "m_CheckBoxDemoChromatogram";
            m_CheckBoxDemoChromatogram.UseVisualStyleBackColor = true;
            m_CheckBoxDemoChromatogram.CheckedChanged += OnCheckBoxDemoChromatogramChanged;
            // 
            // m_ButtonOK
            // 
            m_ButtonOK.DialogResult = DialogResult.OK;
            resources.ApplyResources(m_ButtonOK, "m_ButtonOK");
            m_ButtonOK.Name = "m_ButtonOK";
            m_ButtonOK.UseVisualStyleBackColor = true;
            m_ButtonOK.Click += OnOK;
            // 
            // m_ButtonCancel
            // 
            m_ButtonCancel.CausesValidation = false;
            m_ButtonCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(m_ButtonCancel, "m_ButtonCancel");
            m_ButtonCancel.Name = "m_ButtonCancel";
            m_ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // m_ErrorProvider
            // 
            m_ErrorProvider.ContainerControl = this;
            // 
            // m_ButtonHelp
            // 
            m_ButtonHelp.CausesValidation = false;
            resources.ApplyResources(m_ButtonHelp, "m_ButtonHelp");
            m_ButtonHelp.Name = "m_ButtonHelp";
            m_ButtonHelp.Click += OnButtonHelpClick;
            // 
            // VirtualModeWorker
            //
            m_VirtualModeWorker.WorkerSupportsCancellation = true;
            m_VirtualModeWorker.DoWork += GetVirtualModeFiles;
            m_VirtualModeWorker.RunWorkerCompleted += GetVirtualModeFilesCompleted;
            //
            // DetectorConfigTab
            // 
            AcceptButton = m_ButtonOK;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = m_ButtonCancel;
            Controls.Add(m_ButtonHelp);
            Controls.Add(m_ButtonCancel);
            Controls.Add(m_ButtonOK);
            Controls.Add(m_DetTabControl);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DetectorConfigTab";
            ShowIcon = false;
            ShowInTaskbar = false;
            HelpRequested += OnHelpRequested;
            m_DetTabControl.ResumeLayout(false);
            m_TabGeneral.ResumeLayout(false);
            m_TabGeneral.PerformLayout();
            m_TabSignals.ResumeLayout(false);
            m_TabSignals.PerformLayout();
            m_TabAnalogOut.ResumeLayout(false);
            m_TabAnalogOut.PerformLayout();
            m_TabTrend.ResumeLayout(false);
            m_TabTrend.PerformLayout();
            ((ISupportInitialize)(m_NumericUpDownTrendSeconds)).EndInit();
            m_TabDemoChromatogram.ResumeLayout(false);
            m_TabDemoChromatogram.PerformLayout();
            ((ISupportInitialize)(m_ErrorProvider)).EndInit();
            ResumeLayout(false);

        }

        #endregion
    }
}
