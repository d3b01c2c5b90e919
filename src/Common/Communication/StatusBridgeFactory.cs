/*
 * Maps a firmware primitive type to a builder that creates a fresh StatusBridge of that type, so
 * callers holding only a Type at run time get a typed IStatusBridge. Ten numeric and character
 * types are registered; string, bool and other types are not.
 */
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication
{
    internal static class StatusBridgeFactory
    {
        /// <summary>
        /// Allows to create known known StatusBridges for firmware types.
        /// </summary>
        private static Dictionary<Type, Func<IStatusBridge>> m_Builders = new Dictionary<Type, Func<IStatusBridge>>()
            {
                {typeof(Char), () => new StatusBridge<Char>() },
                {typeof(Byte), () => new StatusBridge<Byte>() },
                {typeof(Int16), () => new StatusBridge<Int16>() },
                {typeof(UInt16), () => new StatusBridge<UInt16>() },
                {typeof(Int32), () => new StatusBridge<Int32>() },
                {typeof(UInt32), () => new StatusBridge<UInt32>() },
                {typeof(Int64), () => new StatusBridge<Int64>() },
                {typeof(UInt64), () => new StatusBridge<UInt64>() },
                {typeof(Single), () => new StatusBridge<Single>() },
                {typeof(Double), () => new StatusBridge<Double>() },
            };

        /// <summary>
        /// Creates a known status bridge with the given firmware type.
        /// </summary>
        public static IStatusBridge CreateStatusBridge(Type firmwareType)
        {
            // Each call builds a new bridge; any unregistered type throws ArgumentException naming
            // firmwareType, and a null type makes ContainsKey throw ArgumentNullException.
            if(m_Builders.ContainsKey(firmwareType))
            {
                return m_Builders[firmwareType]();
            }
            throw new ArgumentException("Unknown type", "firmwareType");
        }

    }
}
