using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Helper class to operate the config.xml file.
    /// </summary>
    public class ConfigManager
    {
        #region member variables

        // Variable to avoid redundant reading of XML file (i.e. improve performance).
        private readonly XDocument m_ConfigDocument;
        /// <summary>
        /// This is a reference into m_ConfigDocument, not a copy. Writes through it change the
        /// document text that ToString returns.
        /// </summary>
        private readonly XElement m_DriverElement;
        #endregion member variables

        #region Public properties

        /// <summary>
        /// Gets the instrument's module name.
        /// </summary>
        public string ModuleName
        {
            get
            {
                // The default module name is returned only when the node is missing. An empty node
                // returns an empty string.
                return GetNodeValue(ConfigNode.General,
                    ConfigNode.ModuleName,
                    CommonConstants.DefaultModuleName);
            }
            set
            {
                // The General and ModuleName elements are created if they are missing.
                SetNodeValue(ConfigNode.General, ConfigNode.ModuleName, value);
            }
        }

        /// <summary>
        /// Gets the instrument's location.
        /// </summary>
        public string Location
        {
            get
            {
                // There is no setter, so the location changes only through the generic
                // SetNodeValue overloads.
                return GetNodeValue(ConfigNode.General,
                    ConfigNode.Location,
                    CommonConstants.DefaultModuleLocation);
            }
        }

        /// <summary>
        /// Indicate if the module should run in simulation mode.
        /// </summary>
        public bool IsSimulationMode
        {
            get
            {
                bool returnValue;
                // A missing SimulationMode node reads as True, so a new configuration starts in
                // simulation. Text that bool.TryParse rejects, such as "yes", reads as false.
                // TryParse ignores case and surrounding white space.
                if (bool.TryParse(GetNodeValue(ConfigNode.General,
                        ConfigNode.SimulationMode,
                        bool.TrueString),
                    out returnValue))
                {
                    return returnValue;
                }
                return false;
            }
            set
            {
                // bool.ToString writes "True" or "False", which the getter's bool.TryParse reads
                // back.
                SetNodeValue(ConfigNode.General, ConfigNode.SimulationMode, value.ToString());
            }
        }

        /// <summary>
        /// Gets the instrument's firmware version.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                // The default firmware version is returned only when the node is missing.
                return GetNodeValue(ConfigNode.General,
                    ConfigNode.Connection,
                    ConfigNode.FirmwareVersion,
                    CommonConstants.DefaultFirmwareVersion);
            }
            set
            {
                // The firmware version is kept under General/Connection, next to the USB address
                // and serial number.
                SetNodeValue(ConfigNode.General, ConfigNode.Connection, ConfigNode.FirmwareVersion, value);
            }
        }

        /// <summary>
        /// Gets the instrument's Usb Address.
        /// </summary>
        public string UsbAddress
        {
            get
            {
                // When no address is stored, the Demo constant is returned.
                return GetNodeValue(ConfigNode.General,
                    ConfigNode.Connection,
                    ConfigNode.UsbAddress,
                    CommonConstants.Demo);
            }
            set
            {
                SetNodeValue(ConfigNode.General, ConfigNode.Connection, ConfigNode.UsbAddress, value);
            }
        }

        /// <summary>
        /// Gets the instrument's serial number.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                // When no serial number is stored, the Demo constant is returned.
                return GetNodeValue(ConfigNode.General,
                    ConfigNode.Connection,
                    ConfigNode.SerialNumber,
                    CommonConstants.Demo);
            }
            set
            {
                SetNodeValue(ConfigNode.General, ConfigNode.Connection, ConfigNode.SerialNumber, value);
            }
        }

        /// <summary>
        /// Gets the instrument's pressure unit type
        /// </summary>
        public PressureUnitType PressureUnitType
        {
            get
            {
                int unitValue;
                // When the text is not a number, unitValue becomes 0, which is also the default
                // for a missing node.
                int.TryParse(
                    GetNodeValue(ConfigNode.Option,
                        ConfigNode.PressureUnit, ConfigNode.Type, "0"), out unitValue);
                // Only 0 to 3 reach the cast. Any other stored number, for example "7", is read as
                // 0.
                if (unitValue < 0 || unitValue > 3)
                {
                    unitValue = 0;
                }
                return (PressureUnitType)unitValue;
            }
        }
        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the ConfigManager class.
        /// </summary>
        public ConfigManager(string configXml)
        {
            // Null and empty input both raise ArgumentNullException.
            if (String.IsNullOrEmpty(configXml))
            {
                throw new ArgumentNullException("configXml");
            }

            // XDocument.Parse throws XmlException on malformed XML. A string of only white space
            // passes the check above and fails here.
            m_ConfigDocument = XDocument.Parse(configXml);

            // This must run before the driver element is looked up. Otherwise the chained Element
            // call below would meet a null Configuration element and throw.
            EnsureRootNodes();

            // EnsureRootNodes has just created Configuration and Driver where they were missing,
            // so this lookup finds an element. All reads and writes go through this cached
            // reference, so changes show up in ToString.
            m_DriverElement = m_ConfigDocument.Element(ConfigNode.Configuration.ToString()).Element(ConfigNode.Driver.ToString());
        }

        /// <summary>
        /// Return the entire config
        /// </summary>
        /// <returns>The config</returns>
        public override string ToString()
        {
            // XDocument.ToString returns indented XML without the XML declaration.
            return m_ConfigDocument.ToString();
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">Parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="defaultValue">default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, ConfigNode node, string defaultValue)
        {
            // The enum member name becomes the XML element name. Renaming a ConfigNode member
            // changes which element is read or written, and existing files then fall back to
            // defaults.
            return ReadNodeValue(page.ToString(), node.ToString(), defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">Parent node value(Enum)</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, string node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">Parent node value</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(string page, string node, string defaultValue)
        {
            return ReadNodeValue(page, node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, ConfigNode parentNode, ConfigNode node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), parentNode.ToString(), node.ToString(), defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, ConfigNode parentNode, string node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), parentNode.ToString(), node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="parentNode">parent node value (String)</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, string parentNode, string node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), parentNode, node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value (String)</param>
        /// <param name="parentNode">parent node value (String)</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(string page, string parentNode, string node, string defaultValue)
        {
            return ReadNodeValue(page, parentNode, node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, ConfigNode grandparentNode, ConfigNode parentNode, ConfigNode node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), grandparentNode.ToString(), parentNode.ToString(), node.ToString(), defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, ConfigNode grandparentNode, ConfigNode parentNode, string node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), grandparentNode.ToString(), parentNode.ToString(), node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value (String)</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, ConfigNode grandparentNode, string parentNode, string node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), grandparentNode.ToString(), parentNode, node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value (String)</param>
        /// <param name="grandparentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value (String)</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(ConfigNode page, string grandparentNode, string parentNode, string node, string defaultValue)
        {
            return ReadNodeValue(page.ToString(), grandparentNode, parentNode, node, defaultValue);
        }

        /// <summary>
        /// Read a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read (String)</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Node value</returns>
        public string GetNodeValue(string page, string grandparentNode, string parentNode, string node, string defaultValue)
        {
            return ReadNodeValue(page, grandparentNode, parentNode, node, defaultValue);
        }

        /// <summary>
        /// Write a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read(String)</param>
        /// <param name="value">Value to write (Double/Int/...)</param>
        public void SetNumericNodeValue(ConfigNode page, ConfigNode parentNode, ConfigNode node, string value)
        {
            // The value is normalised to invariant number text before it is stored, so the stored
            // text does not depend on the current culture.
            WriteNodeValue(page.ToString(), parentNode.ToString(), node.ToString(), ConvertNumericString(value));
        }

        /// <summary>
        /// Write a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read(String)</param>
        /// <param name="value">Value to write (Double/Int/...)</param>
        public void SetNumericNodeValue(ConfigNode page, ConfigNode grandparentNode, ConfigNode parentNode, ConfigNode node, string value)
        {
            // The value is normalised to invariant number text before it is stored, so the stored
            // text does not depend on the current culture.
            WriteNodeValue(page.ToString(), grandparentNode.ToString(), parentNode.ToString(), node.ToString(), ConvertNumericString(value));
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">Parent node value</param>
        /// <param name="node">Node to set</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, ConfigNode node, string value)
        {
            WriteNodeValue(page.ToString(), node.ToString(), value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">Parent node value(Enum)</param>
        /// <param name="node">Node to set (String)</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, string node, string value)
        {
            WriteNodeValue(page.ToString(), node, value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to set</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, ConfigNode parentNode, ConfigNode node, string value)
        {
            WriteNodeValue(page.ToString(), parentNode.ToString(), node.ToString(), value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to set (String)</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, ConfigNode parentNode, string node, string value)
        {
            WriteNodeValue(page.ToString(), parentNode.ToString(), node, value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to set (String)</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, string parentNode, string node, string value)
        {
            WriteNodeValue(page.ToString(), parentNode, node, value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">great grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to set</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, ConfigNode grandparentNode, ConfigNode parentNode, ConfigNode node, string value)
        {
            WriteNodeValue(page.ToString(), grandparentNode.ToString(), parentNode.ToString(), node.ToString(), value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">great grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to set (String)</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, ConfigNode grandparentNode, ConfigNode parentNode, string node, string value)
        {
            WriteNodeValue(page.ToString(), grandparentNode.ToString(), parentNode.ToString(), node, value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">great grandparent node value</param>
        /// <param name="parentNode">parent node value (String)</param>
        /// <param name="node">Node to set (String)</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, ConfigNode grandparentNode, string parentNode, string node, string value)
        {
            WriteNodeValue(page.ToString(), grandparentNode.ToString(), parentNode, node, value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">great grandparent node value (String)</param>
        /// <param name="parentNode">parent node value (String)</param>
        /// <param name="node">Node to set (String)</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(ConfigNode page, string grandparentNode, string parentNode, string node, string value)
        {
            WriteNodeValue(page.ToString(), grandparentNode, parentNode, node, value);
        }

        /// <summary>
        /// Set a given node value
        /// </summary>
        /// <param name="page">grandparent node value</param>
        /// <param name="grandparentNode">great grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to set (String)</param>
        /// <param name="value">Value to set</param>
        public void SetNodeValue(string page, string grandparentNode, string parentNode, string node, string value)
        {
            WriteNodeValue(page, grandparentNode, parentNode, node, value);
        }

        #endregion  Public methods

        #region Public Helper methods
        /// <summary>
        /// Check if a node's check box complted checked
        /// </summary>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <returns>True if the node is checked </returns>
        public bool IsChecked(ConfigNode parentNode, ConfigNode node)
        {
            // A missing Checked node counts as checked.
            return SharedHelper.IsTrue(GetNodeValue(parentNode, node, ConfigNode.Checked,
                CommonConstants.True));
        }

        /// <summary>
        /// Check if a node's check box complted checked with a default
        /// </summary>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="defaultChecked">default if checked</param>
        /// <returns>True if the node is checked </returns>
        public bool IsChecked(ConfigNode parentNode, ConfigNode node, bool defaultChecked)
        {
            // defaultChecked is used only when the Checked node is missing. A stored value always
            // takes precedence.
            return SharedHelper.IsTrue(GetNodeValue(parentNode, node, ConfigNode.Checked,
                    defaultChecked ? CommonConstants.True : CommonConstants.False));
        }

        /// <summary>
        /// Check if a node's check box complted checked with a default
        /// </summary>
        /// <param name="grandParentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="defaultChecked">default if checked</param>
        /// <returns>True if the node is checked </returns>
        public bool IsChecked(ConfigNode grandParentNode, ConfigNode parentNode, ConfigNode node, bool defaultChecked)
        {
            // defaultChecked applies only when the Checked node is missing at this depth.
            return SharedHelper.IsTrue(GetNodeValue(grandParentNode, parentNode, node, ConfigNode.Checked,
                    defaultChecked ? CommonConstants.True : CommonConstants.False));
        }

        /// <summary>
        /// Check if a node's check box complted checked with a default
        /// </summary>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="fromConfiguredFile">Active a component from config.xml file</param>
        /// <returns>True if the node is checked </returns>
        public bool GetChecked(ConfigNode parentNode, ConfigNode node, bool fromConfiguredFile)
        {
            // Always to be allowed revealing when false fromConfiguredFile.
            if (!fromConfiguredFile)
            {
                // Without the configuration file, the component is always reported as checked,
                // whatever the file holds.
                return true;
            }

            return IsChecked(parentNode, node);
        }

        /// <summary>
        /// Check if a node's check box complted checked
        /// </summary>
        /// <param name="grandParentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="fromConfiguredFile">Active a component from config.xml file</param>
        /// <returns>True if the node is checked </returns>
        public bool GetChecked(ConfigNode grandParentNode, ConfigNode parentNode, ConfigNode node,
            bool fromConfiguredFile)
        {
            // Always to be allowed revealing when false fromConfiguredFile.
            if (!fromConfiguredFile)
            {
                // Without the configuration file, the component is always reported as checked,
                // whatever the file holds.
                return true;
            }

            return IsChecked(grandParentNode, parentNode, node);
        }

        /// <summary>
        /// Check if a node's check box complted checked with a default
        /// </summary>
        /// <param name="grandParentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="fromConfiguredFile">Active a component from config.xml file</param>
        /// <param name="defaultChecked">default if checked</param>
        /// <returns>True if the node is checked </returns>
        public bool GetChecked(ConfigNode grandParentNode, ConfigNode parentNode, ConfigNode node,
            bool fromConfiguredFile, bool defaultChecked)
        {
            // Always to be allowed revealing when false fromConfiguredFile.
            if (!fromConfiguredFile)
            {
                // Unlike the other GetChecked overloads, this returns the caller's default instead
                // of true when the file is not used.
                return defaultChecked;
            }

            return IsChecked(grandParentNode, parentNode, node, defaultChecked);
        }

        /// <summary>
        /// Check if a node's check box complted checked
        /// </summary>
        /// <param name="grandParentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <returns>True if the node is checked </returns>
        public bool IsChecked(ConfigNode grandParentNode, ConfigNode parentNode, ConfigNode node)
        {
            // A missing Checked node at this depth counts as checked.
            return SharedHelper.IsTrue(GetNodeValue(grandParentNode, parentNode, node, ConfigNode.Checked,
                CommonConstants.True));
        }

        /// <summary>
        /// Set the check boolean of a node
        /// </summary>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="check">Check state of the node</param>
        public void SetChecked(ConfigNode parentNode, ConfigNode node, bool check)
        {
            // Writes CommonConstants.True or False, the same strings IsChecked reads back.
            SetNodeValue(parentNode, node, ConfigNode.Checked, check ? CommonConstants.True : CommonConstants.False);
        }

        /// <summary>
        /// Set the check boolean of a node
        /// </summary>
        /// <param name="grandParentNode">grandparent node value</param>
        /// <param name="parentNode">parent node value</param>
        /// <param name="node">Node to read</param>
        /// <param name="check">Check state of the node</param>
        public void SetChecked(ConfigNode grandParentNode, ConfigNode parentNode, ConfigNode node, bool check)
        {
            // Writes CommonConstants.True or False, the same strings IsChecked reads back.
            SetNodeValue(grandParentNode, parentNode, node, ConfigNode.Checked, check ? CommonConstants.True : CommonConstants.False);
        }

        /// <summary>
        /// Get the name of Analog Out detector
        /// </summary>
        /// <param name="detectorNode">Detector Node in config.xml file</param>
        /// <param name="analogOutNode">Analog Out Node in config.xml file</param>
        /// <returns>The analog out name</returns>
        public string GetAnalogOutName(ConfigNode detectorNode, ConfigNode analogOutNode)
        {
            string defaultName = string.Empty;
            // Detector nodes not listed here keep an empty prefix, so their default name is the
            // underscore constant followed by the Analog_Out text.
            switch (detectorNode)
            {
                case ConfigNode.CD:
                case ConfigNode.CD2:
                case ConfigNode.QD:
                    // The default name comes from the first entry of this detector's configuration
                    // nodes.
                    defaultName = DetectorConstants.ChannelsDefault[DetectorConstants.DetectorConfigNodes[detectorNode][0]].Name;
                    break;
                case ConfigNode.ED:
                    defaultName = DetectorConstants.ED1Prefix;
                    break;
                case ConfigNode.ED2:
                    defaultName = DetectorConstants.ED2Prefix;
                    break;
            }

            // Example for ConfigNode.ED: the ED1Prefix value, then the underscore constant, then
            // the string form of CommonStringId.Analog_Out. This default is returned only when the
            // Name node is missing.
            string defaultAnalogOutName = defaultName + CommonConstants.Underscore + CommonStringId.Analog_Out.ToString();
            // The path is Detectors, then the detector, then the analog output, then Name.
            return GetNodeValue(ConfigNode.Detectors, detectorNode, analogOutNode, ConfigNode.Name, defaultAnalogOutName);
        }

        /// <summary>
        /// Set the name of Analog Out detector
        /// </summary>
        /// <param name="detectorNode">Detector Node in config.xml file</param>
        /// <param name="analogOutNode">Analog Out Node in config.xml file</param>
        /// <param name="name">Analog out name</param>
        public void SetAnalogOutName(ConfigNode detectorNode, ConfigNode analogOutNode, string name)
        {
            // Uses the same path as GetAnalogOutName, so a name written here replaces that default
            // on the next read.
            SetNodeValue(ConfigNode.Detectors, detectorNode, analogOutNode, ConfigNode.Name, name);
        }
        #endregion Public Helper methods

        #region Static Public methods

        /// <summary>
        /// Provide connection information.
        /// </summary>
        /// <param name="isSimulationMode">Selects the simulation or the live connection information.</param>
        /// <returns>Connection information.</returns>
        public static string GetConnectionInfo(bool isSimulationMode)
        {
            // Selects between two resource texts, so the result depends on the UI culture.
            if (!isSimulationMode)
            {
                return Resources.Live;
            }
            
            return Resources.Simulation;
        }

        /// <summary>
        /// Provide connection information inclduing the serial number.
        /// </summary>
        /// <param name="isSimulationMode">When true returns the simulation information, when false the serial number is returned.</param>
        /// <param name="serialNumber">The serial number of the connected Instrument.</param>
        /// <returns>Connection information inclduing the serial number.</returns>
        public static string GetConnectionInfo(bool isSimulationMode, string serialNumber)
        {
            // The serial number is shown only for a live connection, and only when it is not
            // empty. Otherwise the live resource text is used.
            if (!isSimulationMode)
            {
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    return serialNumber;
                }
                return Resources.Live;
            }
            // In simulation mode the serial number is ignored.
            return Resources.Simulation;
        }
        #endregion Static Public methods

        #region Internal methods

        /// <summary>
        /// Get function of detector trend
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <returns>Trend function</returns>
        public TrendFunction GetDetectorTrendFunction(
            ConfigNode detectorNode)
        {
            int trendValue;
            // int.TryParse sets trendValue to 0 when the text is not a number. So a missing node
            // gives -1, non-numeric text gives 0, and "9" falls outside -1 to 3 and becomes -1.
            int.TryParse(
                GetNodeValue(ConfigNode.Detectors, detectorNode,
                    ConfigNode.Trend, ConfigNode.Record, "-1"), out trendValue);
            if (trendValue < -1 ||
                trendValue > 3)
            {
                trendValue = -1;
            }
            return (TrendFunction)trendValue;
        }

        /// <summary>
        /// Get time axis of detector trend
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <returns>Trend time axis</returns>
        public int GetDetectorTrendSeconds(
            ConfigNode detectorNode)
        {
            int trendTimeAxis;
            // A missing node gives 30. Non-numeric text makes TryParse yield 0, which is in range
            // and returned as is. "7000" is above 6000 and becomes 30.
            int.TryParse(
                GetNodeValue(ConfigNode.Detectors, detectorNode,
                    ConfigNode.Trend, ConfigNode.Seconds, "30"), out trendTimeAxis);
            if (trendTimeAxis < 0 ||
                trendTimeAxis > 6000)
            {
                trendTimeAxis = 30;
            }
            return trendTimeAxis;
        }

        /// <summary>
        /// Set the record value of the detector trend
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <param name="record">Trend record value</param>
        internal void SetDetectorTrendRecord(ConfigNode detectorNode, string record)
        {
            // The record text is stored unchecked. GetDetectorTrendFunction maps values outside -1
            // to 3 back to -1 on read.
            SetNodeValue(ConfigNode.Detectors, detectorNode, ConfigNode.Trend, ConfigNode.Record, record);
        }

        /// <summary>
        /// Set the time axis of the detector trend
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <param name="seconds">Trend time axis in seconds</param>
        internal void SetDetectorTrendSeconds(ConfigNode detectorNode, string seconds)
        {
            // The seconds text is stored unchecked. GetDetectorTrendSeconds maps values outside 0
            // to 6000 back to 30 on read, so "9000" is read back as 30.
            SetNodeValue(ConfigNode.Detectors, detectorNode, ConfigNode.Trend, ConfigNode.Seconds, seconds);
        }

        /// <summary>
        /// Get an indicator that a detector has demo mode running
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <returns>True for having demo mode running</returns>
        public bool GetDetectorDemoState(ConfigNode detectorNode)
        {
            // This is an exact, case-sensitive string comparison with CommonConstants.True. Any
            // other spelling counts as not running, and a missing node also gives false.
            return CommonConstants.True == GetNodeValue(ConfigNode.Detectors, detectorNode, ConfigNode.Demo,
                ConfigNode.Checked, CommonConstants.False);
        }

        /// <summary>
        /// Get a sequence setup of detector for demo mode
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <returns>Seequnce setup location</returns>
        public string GetDetectorDemoFile(ConfigNode detectorNode)
        {
            // An empty string means no demo file is configured.
            return GetNodeValue(ConfigNode.Detectors, detectorNode, ConfigNode.Demo,
                ConfigNode.File, string.Empty);
        }

        /// <summary>
        /// Set a unit setup path for demo modee
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <param name="file">Unit setup file</param>
        internal void SetDetectorDemoFile(ConfigNode detectorNode, string file)
        {
            // The file path is stored as given. An empty string reads back the same as a missing
            // node.
            SetNodeValue(ConfigNode.Detectors, detectorNode, ConfigNode.Demo, ConfigNode.File, file);
        }

        /// <summary>
        /// Set a checked value of the demo mode
        /// </summary>
        /// <param name="detectorNode">Detetor node in config.xml file</param>
        /// <param name="state">Checked state of the demo mode</param>
        internal void SetDetectorDemoChecked(ConfigNode detectorNode, bool state)
        {
            // Writes exactly CommonConstants.True or False, so GetDetectorDemoState's exact
            // comparison recognises the value.
            SetNodeValue(ConfigNode.Detectors, detectorNode, ConfigNode.Demo, ConfigNode.Checked,
                state ? CommonConstants.True : CommonConstants.False);
        }
        #endregion Internal methods

        #region private methods

        private string ReadNodeValue(string page, string node, string defaultValue)
        {
            // Every path part must be non-empty, and an empty string raises ArgumentNullException
            // as well. A missing element on the path returns the default instead.
            if (string.IsNullOrEmpty(page))
            {
                throw new ArgumentNullException("page");
            }

            if (string.IsNullOrEmpty(node))
            {
                throw new ArgumentNullException("node");
            }
            if (m_DriverElement == null)
            {
                return defaultValue;
            }

            // Element returns only the first child with this name, so duplicate siblings after it
            // are never read. Names are matched exactly and without a namespace, so an element in
            // a default namespace is treated as missing and the default is returned.
            XElement pageElement = m_DriverElement.Element(page);

            if (pageElement == null)
            {
                return defaultValue;
            }

            XElement element = pageElement.Element(node);

            if (element == null)
            {
                return defaultValue;
            }

            // XElement.Value joins the text of all descendants. An element that holds child
            // elements returns their texts run together, not an empty string.
            return element.Value;
        }

        private string ReadNodeValue(string page, string parentNode, string node, string defaultValue)
        {
            // Every path part must be non-empty. A missing element at any level returns the
            // default.
            if (string.IsNullOrEmpty(page))
            {
                throw new ArgumentNullException("page");
            }

            if (string.IsNullOrEmpty(parentNode))
            {
                throw new ArgumentNullException("parentNode");
            }

            if (string.IsNullOrEmpty(node))
            {
                throw new ArgumentNullException("node");
            }

            if (m_DriverElement == null)
            {
                return defaultValue;
            }

            XElement pageElement = m_DriverElement.Element(page);

            if (pageElement == null)
            {
                return defaultValue;
            }

            XElement parentElement = pageElement.Element(parentNode);

            if (parentElement == null)
            {
                return defaultValue;
            }

            XElement element = parentElement.Element(node);

            if (element == null)
            {
                return defaultValue;
            }

            return element.Value;
        }

        private string ReadNodeValue(string page, string grandparentNode, string parentNode, string node, string defaultValue)
        {
            // Every path part must be non-empty. A missing element at any of the four levels
            // returns the default.
            if (string.IsNullOrEmpty(page))
            {
                throw new ArgumentNullException("page");
            }

            if (string.IsNullOrEmpty(grandparentNode))
            {
                throw new ArgumentNullException("grandparentNode");
            }

            if (string.IsNullOrEmpty(parentNode))
            {
                throw new ArgumentNullException("parentNode");
            }

            if (string.IsNullOrEmpty(node))
            {
                throw new ArgumentNullException("node");
            }

            if (m_DriverElement == null)
            {
                return defaultValue;
            }

            XElement pageElement = m_DriverElement.Element(page);

            if (pageElement == null)
            {
                return defaultValue;
            }

            XElement grandparentElement = pageElement.Element(grandparentNode);

            if (grandparentElement == null)
            {
                return defaultValue;
            }

            XElement parentElement = grandparentElement.Element(parentNode);

            if (parentElement == null)
            {
                return defaultValue;
            }

            XElement element = parentElement.Element(node);

            if (element == null)
            {
                return defaultValue;
            }

            return element.Value;
        }

        private void WriteNodeValue(string pageName, string nodeName, string value)
        {
            // Empty names are rejected before anything is created, so a failed call leaves the
            // document unchanged.
            if (string.IsNullOrEmpty(pageName))
            {
                throw new ArgumentNullException("pageName");
            }

            if (string.IsNullOrEmpty(nodeName))
            {
                throw new ArgumentNullException("nodeName");
            }

            // Every missing element along the path is created before the value is set, so a write
            // never fails on an absent path. Setting XElement.Value replaces all child nodes of
            // the target, so writing to an element that has child elements removes those children.
            GetElement( GetElement(m_DriverElement, pageName), nodeName ).Value = value;
        }

        private void WriteNodeValue(string pageName, string parentNodeName, string nodeName, string value)
        {
            // Empty names are rejected before any element is created, so a failed call leaves the
            // document unchanged.
            if (string.IsNullOrEmpty(pageName))
            {
                throw new ArgumentNullException("pageName");
            }

            if (string.IsNullOrEmpty(parentNodeName))
            {
                throw new ArgumentNullException("parentNodeName");
            }

            if (string.IsNullOrEmpty(nodeName))
            {
                throw new ArgumentNullException("nodeName");
            }

            // Missing elements are created from the outermost level inward.
            GetElement(GetElement(GetElement(m_DriverElement, pageName), parentNodeName), nodeName).Value = value;
        }

        private void WriteNodeValue(string pageName, string grandParentNodeName, string parentNodeName, string nodeName, string value)
        {
            // All four names are checked first, so no partial path is created when a later name is
            // empty.
            if (string.IsNullOrEmpty(pageName))
            {
                throw new ArgumentNullException("pageName");
            }

            if (string.IsNullOrEmpty(grandParentNodeName))
            {
                throw new ArgumentNullException("grandParentNodeName");
            }

            if (string.IsNullOrEmpty(parentNodeName))
            {
                throw new ArgumentNullException("parentNodeName");
            }

            if (string.IsNullOrEmpty(nodeName))
            {
                throw new ArgumentNullException("nodeName");
            }

            // Missing elements are created from the outermost level inward, so a new detector path
            // is built in full by one call.
            GetElement(GetElement(GetElement(GetElement(m_DriverElement, pageName), grandParentNodeName), parentNodeName), nodeName).Value = value;
        }

        /// <summary>
        /// Get a node value from parent node
        /// </summary>
        /// <param name="parentNode">parent node value</param>
        /// <param name="nodeName">node value</param>
        /// <returns>The existing or newly added element</returns>
        private static XElement GetElement(XElement parentNode, string nodeName)
        {
            // Looks up a direct child by exact name and creates it if it is missing. The new
            // element is appended after any existing children.
            XElement element = parentNode.Element(nodeName);

            if (element == null)
            {
                element = new XElement(nodeName);
                // The created element stays in the document even though the caller then overwrites
                // its value.
                parentNode.Add(element, String.Empty);
            }

            return element;
        }

        /// <summary>
        /// Ensure all the mandartory nodes exist
        /// </summary>
        private void EnsureRootNodes()
        {
            try
            {
                // Add a module root node if it does not exit
                string configNode = ConfigNode.Configuration.ToString();
                var root = m_ConfigDocument.Element(configNode);
                if (root == null)
                {
                    root = new XElement(configNode);
                    // An XDocument can hold only one root element. If the parsed document has a
                    // root with another name, this Add throws instead of adding a second root.
                    m_ConfigDocument.Add(root);
                }

                // Keep reusing the string variable to save memory
                configNode = ConfigNode.Driver.ToString();
                // Add a default driver node if it does not exit
                if (root.Element(configNode) == null)
                {
                    root.Add(new XElement(configNode));
                }
            }
            catch (NullReferenceException)
            {
                // Only the constructor calls this, after m_ConfigDocument has been assigned.
                throw new InvalidOperationException("Checking root nodes before initializing m_ConfigDocument.");
            }
        }

        /// <summary>
        /// Get a value from a numeric string
        /// </summary>
        /// <param name="oldString">old value in a number format</param>
        /// <returns>The value in invariant format, or the original string if it is not numeric</returns>
        private string ConvertNumericString(string oldString)
        {
            string returnValue = oldString;

            double? value = GetNumericData(oldString);
            // Null and non-numeric strings leave returnValue as the original text.
            if (value != null)
            {
                // The input is read with invariant rules, where a comma is a thousands separator.
                // "1,234.5" is stored as "1234.5", "1e3" as "1000", and "1,5" as "15". Text that
                // does not parse is stored unchanged.
                returnValue = value.Value.ToString(CultureInfo.InvariantCulture);
            }

            return returnValue;
        }

        [Conditional("DEBUG")]
        private void CheckCallWrongMethod(string value)
        {
            double doubleData;
            if (double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.CurrentCulture.NumberFormat, out doubleData))
            {
                int intData;
                int.TryParse(value,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
                    CultureInfo.CurrentCulture.NumberFormat, out intData);
            }
        }

        /// <summary>
        /// Returns null when the text is not a number, including null or empty input. Both leading
        /// and trailing white space and an exponent are accepted.
        /// </summary>
        private double? GetNumericData(string value)
        {
            double data;
            // The number is parsed with the invariant culture, not the current culture. Stored
            // values stay the same on any machine, but input typed with a local decimal comma is
            // read as digit grouping.
            if (double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                       NumberStyles.AllowLeadingSign |
                                       NumberStyles.AllowDecimalPoint |
                                       NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                                       CultureInfo.InvariantCulture.NumberFormat, out data))
            {
                return data;
            }

            return null;
        }
        #endregion private methods
    }
}
