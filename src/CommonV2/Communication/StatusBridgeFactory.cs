/*
 * Maps a CLR numeric type to a builder that creates a StatusBridge generic over that type, giving
 * a fresh bridge on each call.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

internal static class StatusBridgeFactory
{
    /// <summary>
    /// Covers char, the signed and unsigned 8- to 64-bit integers except sbyte, and float and
    /// double. Any other type has no entry.
    /// </summary>
    private static readonly Dictionary<Type, Func<IStatusBridge>> s_Builders = new Dictionary<Type, Func<IStatusBridge>>
    {
        {typeof(char),   () => new StatusBridge<char>()},
        {typeof(byte),   () => new StatusBridge<byte>()},
        {typeof(short),  () => new StatusBridge<short>()},
        {typeof(ushort), () => new StatusBridge<ushort>()},
        {typeof(int),    () => new StatusBridge<int>()},
        {typeof(uint),   () => new StatusBridge<uint>()},
        {typeof(long),   () => new StatusBridge<long>()},
        {typeof(ulong),  () => new StatusBridge<ulong>()},
        {typeof(float),  () => new StatusBridge<float>()},
        {typeof(double), () => new StatusBridge<double>()}
    };

    public static IStatusBridge CreateStatusBridge(Type firmwareType)
    {
        // The key must match exactly, so an enum or nullable type throws ArgumentException. A null
        // type makes ContainsKey throw ArgumentNullException.
        if (s_Builders.ContainsKey(firmwareType)) return s_Builders[firmwareType]();
        throw new ArgumentException("Unknown type", nameof(firmwareType));
    }
}
