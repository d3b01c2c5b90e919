using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;
using Mivotor.Chromeleon.Symbols;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
    /// <summary>
    /// Provides basic connectable SymbolGroup form symbols
    /// </summary>
    public abstract class ConnectableSymbolGroup : SymbolGroup, IConnectableSymbolGroup
    {
        /// <summary>
        /// This map is only created on first use through SymbolsData.
        /// </summary>
        IDictionary<ISymbol, CommandData> m_SymbolsCommandData;

        #region Properties
        
        /// <summary>
        /// Gets the Communication object for this device instance.
        /// </summary>
        public ICommunication Communication
        {
            get
            {
                // CommunicationProvider must be assigned before this is read, otherwise reading it
                // throws NullReferenceException.
                return CommunicationProvider.Communication;
            }
        }

        /// <summary>
        /// Gets or sets the CommunicationProvider for this device instance.
        /// </summary>
        protected ICommunicationProvider CommunicationProvider { get; set; }

        /// <summary>
        /// Lazy collection of SymbolCommandData for this device instance.
        /// </summary>
        protected IDictionary<ISymbol, CommandData> SymbolsData 
        {
            get
            {
                return m_SymbolsCommandData ?? (m_SymbolsCommandData = new Dictionary<ISymbol, CommandData>());
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Helper that can be used to find and set the corresponding device property value.
        /// </summary>
        /// <param name="args">The SetPropertyEventArgs object.</param>
        protected void OnSetPropertyViaSetStatusAttribute(SetPropertyEventArgs args)
        {
            SetPropertyViaSetStatusAttribute(args);
        }

        /// <summary>
        /// Helper that can be used to find and set the corresponding device property value.
        /// </summary>
        /// <param name="args">The SetPropertyEventArgs object.</param>
        /// <returns>True if this instance has a Property corresponding to args.Property.</returns>
        bool SetPropertyViaSetStatusAttribute(SetPropertyEventArgs args)
        {
            // The result is ignored by OnSetPropertyViaSetStatusAttribute. A property with no
            // matching SetStatus command is dropped without notice.
            IFirmwareCommand command;

            // these are actions from Chromeleon, and as such, do not have callbacks
            if (TryGetPropertyChangeCommand(args, out command))
            {
                // The command is queued without a response callback. The true outcome is only seen
                // through later status polling.
                DriverHelper.AddCommand(Communication, command);
                return true;
            }

            return false;
        }
       
        /// <summary>
        /// Default implementation does not do anything.  Device drivers can override this method to
        /// perform additional actions after the device has been connected.
        /// </summary>
        public virtual void DoTasksAfterConnect()
        {
        }

        /// <summary>
        /// Default implementation does not do anything.  Device drivers can override this method to
        /// perform additional actions before the device is finally disconnected.
        /// </summary>
        public virtual void DoTasksBeforeDisconnect()
        {
        }

        #endregion

        #region Construction

        /// <summary>
        /// Protected constructor
        /// </summary>
        protected ConnectableSymbolGroup()
        {            
        }

        #endregion
    }
}
