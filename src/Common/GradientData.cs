/*
 * Packs one gradient step into a fixed 14-byte record and unpacks it again. The three floats go at
 * offsets 0, 4 and 8 and the ushort Curve at offset 12, all in the machine byte order used by
 * BitConverter.
 */
using System;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public class GradientData
  {
    public float StartConcentration { get; set; }
    public float EndConcentration { get; set; }
    public float Duration { get; set; }
    public ushort Curve { get; set; }

    public GradientData()
    {
    }

    public static byte[] ToBytes(GradientData data)
    {
      if(data == null)
      {
        throw new ArgumentNullException("data");
      }

      var ret = new byte[GradientData.Size];
      var float_size = sizeof(float);
      Array.Copy(BitConverter.GetBytes(data.StartConcentration), 0, ret, 0, float_size);
      Array.Copy(BitConverter.GetBytes(data.EndConcentration), 0, ret, 1*float_size, float_size);
      Array.Copy(BitConverter.GetBytes(data.Duration), 0, ret, 2*float_size, float_size);
      // Only the two bytes of the ushort are copied, filling bytes 12 and 13.
      Array.Copy(BitConverter.GetBytes(data.Curve), 0, ret, 3*float_size, 2);
      return ret;
    }

    /// <summary>
    /// The array needs at least 14 bytes, or BitConverter throws; any bytes past 14 are ignored.
    /// </summary>
    public static GradientData FromBytes(byte[] value)
    {
      if(value == null)
      {
        throw new ArgumentNullException("value");
      }

      var float_size = sizeof(float);
      return new GradientData
      {
        StartConcentration = BitConverter.ToSingle(value, 0),
        EndConcentration = BitConverter.ToSingle(value, 1*float_size),
        Duration = BitConverter.ToSingle(value, 2*float_size),
        Curve =  BitConverter.ToUInt16(value, 3*float_size),
      };
    }

    /// <summary>
    /// Three floats of four bytes each plus a two-byte ushort.
    /// </summary>
    public static int Size
    {
      get
      {
        return 14;
      }
    }
  }
}
