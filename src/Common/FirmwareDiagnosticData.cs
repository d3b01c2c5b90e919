/*
 * Holds a list of floats and converts it to and from a flat byte array. Each value takes four
 * bytes, in the machine byte order used by BitConverter.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public class FirmwareDiagnosticData : ITransmittable
  {
    public static readonly int Size;

    private IList<float> m_Values = new List<float> ();

    public IList<float> Values
    {
      get{ return m_Values; }
      set{ m_Values = value; }
    }

    public FirmwareDiagnosticData() : this(0f)
    {
    }

    private FirmwareDiagnosticData(float value)
    {
    }

    public static byte[] ToBytes(FirmwareDiagnosticData data)
    {
      if(data == null)
      {
        throw new ArgumentNullException("data");
      }

      // The length comes from ITransmittable.Size, so three values take 12 bytes plus the static
      // Size; value i is written at offset i * 4.
      var ret = new byte[((ITransmittable)data).Size];
      var byte_width = sizeof(float);
      for(int i = 0; i < data.Values.Count; i++)
      {
        Array.Copy(BitConverter.GetBytes(data.Values[i]), 0, ret, i * byte_width, byte_width);
      }
      return ret;
    }

    public static FirmwareDiagnosticData FromBytes(byte[] value)
    {
      if(value == null)
      {
        throw new ArgumentNullException("value");
      }

      var ret = new FirmwareDiagnosticData();
      var byte_width = sizeof(float);
      // Integer division drops any trailing partial value: 10 bytes give two floats and the last
      // two bytes are ignored. An empty array gives an empty list.
      var elements = value.Length / byte_width;
      for(int i = 0; i < elements; i++)
      {
        ret.Values.Add(BitConverter.ToSingle(value, byte_width * i));
      }
      return ret;
    }

    public byte[] ToBytes()
    {
      return ToBytes(this);
    }

    #region ITransmittable Members

    int ITransmittable.Size
    {
      get
      {
        // Four bytes per value, plus the static Size field.
        return m_Values.Count * sizeof(float) + FirmwareDiagnosticData.Size;
      }
    }

    #endregion
  }
}
