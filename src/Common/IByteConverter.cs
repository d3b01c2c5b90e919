namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Converts a value of type T to and from a byte array.
    /// </summary>
    public interface IByteConverter<T>
    {
        byte[] ToBytes(T value);

        T FromBytes(byte[] bytes);
    }
}
