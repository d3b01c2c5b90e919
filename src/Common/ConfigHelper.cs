/*
 * Static helpers for driver configuration dialogs. The validation handlers check a TextBox's text
 * and, on failure, set an ErrorProvider message and cancel the validation. The other helpers fill
 * combo boxes, including one built from a port-name XML list, query the unit set, run the firmware
 * download dialog, set the default analog output source and block tab navigation while the module
 * is busy.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
	public static class ConfigHelper
	{
        /// <summary>
        /// Matches any character other than an ASCII letter, a digit or an underscore. For example,
        /// "Pump_1" passes and "Pump 1" fails.
        /// </summary>
        readonly static Regex m_BadDeviceNameRegex = new Regex(@"[^a-zA-Z0-9_]");
        /// <summary>
        /// Matches any digit, so a unit such as "mV" passes and "m3" is rejected.
        /// </summary>
        readonly static Regex m_BadUnitRegex = new Regex(@"(\d)+");
		readonly static int m_MaxDeviceNameLength = CommonConstants.DeviceNameSize;
        readonly static string m_Name = "name";
        readonly static string m_PortNodename = @"/PortNames/Driver/Port";

		public static void ValidateUnitControl(Control sender, CancelEventArgs e, ErrorProvider errorProvider)
		{
			ValidateParameters(sender, e, errorProvider);

			string text = GetText(sender);
			if (string.IsNullOrEmpty(text) || m_BadUnitRegex.Match(text).Success)
			{
				errorProvider.SetError(sender, Resources.BadUnit);
				e.Cancel = true;
			}
		}

		public static void ValidateDeviceNameControl(Control sender, CancelEventArgs e, ErrorProvider errorProvider)
		{
			ValidateParameters(sender, e, errorProvider);

			string errorMessage = GetDeviceNameCheckingResult(GetText(sender));
			if (!string.IsNullOrEmpty(errorMessage))
			{
				errorProvider.SetError(sender, errorMessage);
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Parsing uses the current culture. On failure the returned number is 0, so callers should
		/// check e.Cancel before using it.
		/// </summary>
		public static double ValidateNumericControl(Control sender, CancelEventArgs e, ErrorProvider errorProvider)
		{
			ValidateParameters(sender, e, errorProvider);

			double number;
			if (!double.TryParse(GetText(sender), out number))
			{
				errorProvider.SetError(sender, Resources.BadNumericNumber);
				e.Cancel = true;
			}
			return number;
		}

		/// <summary>
		/// The bounds are inclusive. The range check is skipped when e.Cancel is already set, for
		/// example by a failed parse, so only one error is shown.
		/// </summary>
		public static void ValidateNumericControl(Control sender, CancelEventArgs e, ErrorProvider errorProvider, double min, double max)
		{
			double number = ValidateNumericControl(sender, e, errorProvider);

			if (!e.Cancel)
			{
				if (number < min || number > max)
				{
					string inputError = string.Format(CultureInfo.CurrentCulture, Resources.ValueOutOfRange, min, max);
					errorProvider.SetError(sender, inputError);
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// The combo box's Tag, when it is an XmlNode, holds the saved port. The no-link entry is
		/// added first and stays selected unless a listed entry matches the saved port. Only ports
		/// of drivers whose name contains "ICS-" are listed, each as driver\port. For example,
		/// driver "ICS-A" with port "P1" gives "ICS-A\P1".
		/// </summary>
		public static void FillPumpFlowPortComboBox(ComboBox comboBox, string myDrvName, string portNames)
		{
			XmlNode comboBoxTagNode = comboBox.Tag as XmlNode;
			string portName = string.Empty;
			if (comboBoxTagNode != null)
			{
				portName = comboBoxTagNode.InnerText;
			}

			comboBox.Items.Clear();
			comboBox.Items.Add(SharedHelper.GetNoLinkString());
			comboBox.SelectedIndex = comboBox.Items.Count - 1;

			XmlDocument xml = new XmlDocument();
			// With no resolver, loading the XML does not fetch external resources.
			xml.XmlResolver = null;
			xml.LoadXml(portNames);

			foreach (XmlNode node in xml.SelectNodes(m_PortNodename))
			{
				string driverName = node.ParentNode.Attributes.GetNamedItem(m_Name).Value;
				string port = node.Attributes.GetNamedItem(m_Name).Value;
				string entry = driverName + "\\" + port;

				if (driverName.IndexOf("ICS-") >= 0)
				{
					comboBox.Items.Add(entry);
					if (entry == portName)
					{
						comboBox.SelectedIndex = comboBox.Items.Count - 1;
					}
				}
			}
		}

		/// <summary>
		/// Returns null when the reply to "GetUnitSet" does not parse as an integer.
		/// </summary>
		public static int? GetUnitSet(IConfigSendReceive configSendReceive)
		{
            if (configSendReceive == null)
            {
                throw new ArgumentNullException(nameof(configSendReceive));
            }

			int result;
			string message = string.Empty;
			configSendReceive.SendReceive("GetUnitSet", out message);
			if (int.TryParse(message, out result))
			{
				return result;
			}
			return null;
		}

		/// <summary>
		/// The driver configuration's firmware download: the progress window sends the file to the
		/// module at the configured USB address and keeps the version it then reports.
		/// </summary>
		public static bool DownloadFirmware(string fileName, ConfigManager configManager, IConfigSendReceive configSendReceive)
		{
			using (var form = new DownloadForm(fileName, configManager.UsbAddress, configSendReceive) { FirmwareVersion = configManager.FirmwareVersion })
			{
				form.ShowDialog();
				// The form starts with the manager's version, so copying it back leaves the
				// version unchanged unless the form replaced it. The return value tells whether a
				// download took place.
				configManager.FirmwareVersion = form.FirmwareVersion;
				return form.FirmwareDownloaded;
			}
		}

		/// <summary>
		/// Only defaultNode is checked as the Detectors source for analogOutNode, and every other
		/// listed node is unchecked.
		/// </summary>
		public static void SetDefaultAnalogOutSource(ConfigManager configManager, ConfigNode defaultNode, ConfigNode analogOutNode, params ConfigNode[] nodes)
		{
			foreach (ConfigNode node in nodes)
			{
				configManager.SetChecked(ConfigNode.Detectors, node, analogOutNode, node == defaultNode);
			}
		}

		/// <summary>
		/// Cancels the tab change and shows a warning when the module is not idle and the control's
		/// selected tab is its first page.
		/// </summary>
		public static void CheckPageNavigation(object sender, TabControlCancelEventArgs e, bool moduleIdle, string caption)
		{
            TabControl tabControl = sender as TabControl;
            if (tabControl != null)
            {
                TabPage page = tabControl.SelectedTab;
                if (page != null && tabControl.TabPages.Count > 0 && (page == tabControl.TabPages[0]) && !moduleIdle)
                {
                    MessageBox.Show(CommonResources.GetResource<string>(ResourcesType.Resources, CommonResourceId.CantNavigateToOtherPages), caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                }
            }
		}

        public static void FillComboBox(ComboBox comboBox, string items, int selectedIndex)
        {
            FillComboBox(comboBox, SplitStrings(items), selectedIndex);
        }

        /// <summary>
        /// Splits on both commas and semicolons and trims each part. Empty parts are kept, so "a,
        /// b;;c" gives "a", "b", "" and "c".
        /// </summary>
        public static string[] SplitStrings(string strings)
        {
            return strings.Split(new char[] { ',', ';' }).Select(a => a.Trim()).ToArray();
        }

        /// <summary>
        /// selectedIndex must be -1 or a valid index into items, or ComboBox raises an out-of-range
        /// error.
        /// </summary>
        public static void FillComboBox(ComboBox comboBox, string[] items, int selectedIndex)
        {
            comboBox.Items.Clear();
            comboBox.Items.AddRange(items);
            comboBox.SelectedIndex = selectedIndex;
        }

		/// <summary>
		/// An empty result means the name is valid. Length is checked before characters, so an
		/// over-long name reports only the length error.
		/// </summary>
		public static string GetDeviceNameCheckingResult(string deviceName)
		{
            if (deviceName == null)
            {
                throw new ArgumentNullException(nameof(deviceName));
            }

            string error = string.Empty;

            if (deviceName.Length == 0 || deviceName.Length > m_MaxDeviceNameLength)
            {
                error = Resources.InvalidModuleNameLength;
            }
            else if (m_BadDeviceNameRegex.Match(deviceName).Success)
            {
                error = Resources.InvalidCharactersForModuleName;
            }

			return error;
		}

		static void ValidateParameters(Control sender, CancelEventArgs e, ErrorProvider errorProvider)
		{
			if (sender == null)
			{
				throw new ArgumentNullException(nameof(sender));
			}
			if (e == null)
			{
				throw new ArgumentNullException(nameof(e));
			}
			if (errorProvider == null)
			{
				throw new ArgumentNullException(nameof(errorProvider));
			}
		}

		/// <summary>
		/// A control that is not a TextBox yields an empty string. That fails the unit and
		/// device-name checks and the numeric parse.
		/// </summary>
		static string GetText(Control sender)
		{
            TextBox textBox = sender as TextBox;
            if (textBox != null)
			{
				return textBox.Text;
			}
			return string.Empty;
		}
	}
}
