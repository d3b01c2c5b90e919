namespace Mivotor.Chromeleon.DDK.IC.Common
{
    using Mivotor.Chromeleon.Symbols;
    using System.Collections.Generic;
    /// <summary>
    /// Provides access to shared properties across a collection of modules.  
    /// </summary>
    public class PreflightSharedParameters
    {
        /// <summary>
        /// Created on first read of CellControls, so the getter never returns null. All readers
        /// share the same dictionary, and entries may hold null values.
        /// </summary>
        private IDictionary<ConfigNode, int?> m_CellControls;

        /// <summary>
        /// The affected flow rate for a set of modules.
        /// </summary>
        public double? Flow
        {
            get;
            set;
        }

        /// <summary>
        /// The affected pump mode for a set of modules.
        /// </summary>
        public int? Mode
        {
            get;
            set;
        }

        /// <summary>
        /// The affected cell control settings for a collection of modules.
        /// </summary>
        public IDictionary<ConfigNode, int?> CellControls
        {
            get
            {
                if (m_CellControls == null)
                {
                    m_CellControls = new Dictionary<ConfigNode, int?>();
                }
                return m_CellControls;
            }
        }
        /// <summary>
        /// The affected CD cell heater finite value for a collection of modules.
        /// </summary>
        public double? CdCellHeaterSetPoint { get; set; }
        /// <summary>
        /// The affected compartment temperature set point value for a collection of modules.
        /// </summary>
        public double? CompartmentHeaterSetPoint { get; set; }
        /// <summary>
        /// The affected column heater set point for a collection of modules.
        /// </summary>
        public double? ColumnHeaterSetPoint { get; set; }
        /// <summary>
        /// Whether or not a message has been sent previously about the hardware
        /// configuration of Chromatographic modules. This message assumes each module
        /// in a collection has a common configuration.
        /// </summary>
        public bool PreflightMsgAlreadyIssued
        { get; set; }
    }

    /// <summary>
    /// Provides access to shared properties across a collection of modules introduced in IC 6.80.
    /// </summary>
    public class PreflightSharedParametersV2 : PreflightSharedParameters
    {
        /// <summary>
        /// The affected pump virtual pump for a set of modules.
        /// </summary>
        public bool VirtualPump
        {
            // Defaults to false until set.
            get; 
            set;
        }
    }

}
