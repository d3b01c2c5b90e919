/*
 * Emulates firmware by mapping command ids to functions that turn a request buffer into a reply
 * buffer. The Add overloads register these functions first. TryWrite or TryWriteSmallEndian then
 * reads the command from the first two bytes of a request and runs the function registered for it.
 * A request that matches no function returns false and a null output.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Communication;
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public class EmulatorHelper
  {
    /// <summary>
    /// The key is CombineCmds(system command, sub command). Adding a second function under the same
    /// key replaces the first.
    /// </summary>
    private Dictionary<ushort, Func<byte[], byte[]>> m_EmulatorActions = new Dictionary<ushort, Func<byte[], byte[]>>();

    public bool TryWrite(byte[] input, out byte[] output)
    {
      // The system command comes from byte 1, and the sub command from bytes 0 and 1 read as a
      // UInt16 in the machine's byte order. The input therefore needs at least two bytes.
      var systemCmd = CommunicationHelper.GetSystemCmd(input[1]);
      var subCmd = CommunicationHelper.GetSubCmd(BitConverter.ToUInt16(input, 0));
      var key = CommunicationHelper.CombineCmds(systemCmd, subCmd);

      if (m_EmulatorActions.ContainsKey(key))
      {
        output = m_EmulatorActions[key](input);
        return true;
      }
      else
      {
        output = null;
        return false;
      }
    }

    /*
      Test Driver needs big endian
    */
    public bool TryWriteSmallEndian(byte[] input, out byte[] output)
    {
      // Only a copy of the first two bytes is reversed before the key is built; the function still
      // receives the unreversed input.
      var inputBigEndian = new byte[2];
      Array.Copy(input, inputBigEndian, 2);
      Array.Reverse(inputBigEndian);

      var systemCmd = CommunicationHelper.GetSystemCmd(inputBigEndian[1]);
      var subCmd = CommunicationHelper.GetSubCmd(BitConverter.ToUInt16(inputBigEndian, 0));

      var key = CommunicationHelper.CombineCmds(systemCmd, subCmd);
      if (m_EmulatorActions.ContainsKey(key))
      {
        output = m_EmulatorActions[key](input);
        return true;
      }
      else
      {
        output = null;
        return false;
      }
    }

    public void Add(IFirmwareCommandData commandData, Func<byte[], byte[]> getter, Func<byte[], byte[]> setter)
    {
      // An id equal to NotAvailable, or a null function, is skipped, so a command that has only a
      // getter or only a setter registers one entry.
      if (commandData.Getter != CommonConstants.NotAvailable && getter != null)
      {
        Add(commandData.Getter, getter);
      }

      if (commandData.Setter != CommonConstants.NotAvailable && setter != null)
      {
        Add(commandData.Setter, setter);
      }
    }

    public void Add(ushort commandId, Func<byte[], byte[]> func)
    {
      // This overload uses system command 1 by default.
      Add((byte)1, commandId, func);
    }

    public void Add(byte systemCommandId, ushort commandId, Func<byte[], byte[]> func)
    {
      var cmd = CommunicationHelper.CombineCmds(systemCommandId, commandId);
      m_EmulatorActions[cmd] = func;
    }
  }
}
