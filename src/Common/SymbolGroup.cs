using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using Mivotor.Chromeleon.Symbols;
using Mivotor.Chromeleon.DDK.IC.Common.Properties;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Provides a common base implementation for <see cref="ISymbolGroup"/>.
    /// </summary>
    /// <remarks>
    /// This class includes default implementations of general functions, that would otherwise need to be replicated by all classes that implement <see cref="ISymbolGroup"/>.
    /// </remarks>
    public abstract class SymbolGroup : ISymbolGroup
    {
        #region Fields

        /// <summary>
        /// Built once, from the predicate passed on the first call to TryGetPropertyChangeCommand;
        /// predicates passed in later calls do not change it.
        /// </summary>
        private Dictionary<IProperty, SetStatusAttribute> m_SetPropertyLookup;

        private IEnumerable<Command> m_StatusCommands;
        private EmulatorHelper m_EmulatorHelper;

        #endregion


        #region Properties

        /// <summary>
        /// Created on first access, so derived constructors can register emulated commands without
        /// setting it up themselves.
        /// </summary>
        protected EmulatorHelper EmulatorHelper
        {
            get
            {
                if (m_EmulatorHelper == null)
                    m_EmulatorHelper = new EmulatorHelper();
                return m_EmulatorHelper;
            }
        }

        #endregion


        #region Methods

        protected bool TryGetPropertyChangeCommand(SetPropertyEventArgs args, out Command command)
        {
            return TryGetPropertyChangeCommand(args, a => true, out command);
        }
        protected bool TryGetPropertyChangeCommand(SetPropertyEventArgs args, Func<SetStatusAttribute, bool> predicate, out Command command)
        {
            command = null;
            if (m_SetPropertyLookup == null)
                m_SetPropertyLookup = new Dictionary<IProperty, SetStatusAttribute>(Command.CreateSetPropertyLookup(this, predicate));

            // Returns false with a null command when the property is not in the lookup, its
            // attribute is null, or the converter cannot produce bytes.
            if (m_SetPropertyLookup.ContainsKey(args.Property))
            {
                var attribute = m_SetPropertyLookup[args.Property];
                byte[] data;
                if (attribute != null && attribute.StatusBridge.PropertyConverter.TryGetBytesFromProperty(args, out data))
                    command = new Command((ushort)attribute.CommandId, data);
            }

            return (command != null);
        }

        #endregion


        #region ISymbolGroup Members

        /// <summary>
        /// Created once and cached, so anything CreateStatusCommands depends on must be in place
        /// before the first read.
        /// </summary>
        public IEnumerable<Command> StatusCommands
        {
            get
            {
                if (m_StatusCommands == null)
                    m_StatusCommands = CreateStatusCommands();
                return m_StatusCommands;
            }
        }

        /// <summary>
        /// The base class handles no response; derived groups return true for the commands they
        /// consume.
        /// </summary>
        public virtual bool ProcessResponse(Command cmd)
        {
            return false;
        }

        protected virtual IEnumerable<Command> CreateStatusCommands()
        {
            return Command.CreatePolledStatusCommands(this);
        }

        #endregion

        #region Implementation of IFirmwareCommandEmulator

        /// <summary>
        /// Must be set before EmulateWrite is used; it selects both the payload extraction and the
        /// emulator write variant. The payload as sent keeps the command field high byte first, so
        /// that the replies' echo of it matches the request.
        /// </summary>
        protected bool m_UseSmallEndian = true;

        /// <summary>
        /// The input is a whole device packet, and only its payload reaches EmulateWriteCore.
        /// </summary>
        public bool EmulateWrite(byte[] input, out byte[] output)
        {
            return EmulateWriteCore(m_UseSmallEndian ? CommunicationHelper.DevicePacketPayloadSmallEndian(input) : CommunicationHelper.DevicePacketPayload(input), out output);
        }

        protected virtual bool EmulateWriteCore(byte[] input, out byte[] output)
        {
            if (m_UseSmallEndian)
                return EmulatorHelper.TryWriteSmallEndian(input, out output);
            return EmulatorHelper.TryWrite(input, out output);
        }

        #endregion
    }
}
