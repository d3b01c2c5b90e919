/*
 * Converts a list of firmware error code and severity pairs to and from a flat byte array laid out
 * as a ushort count followed by two ushorts per error, in BitConverter's machine byte order.
 * FromBytes reads that layout and ToBytes writes it into a buffer sized by Size.
 */
using System;
using System.Collections.Generic;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public class FirmwareErrorResponse : ITransmittable
    {
        private readonly List<FirmwareError> m_Errors = new List<FirmwareError>();

        static readonly int m_CountSize = sizeof(ushort);
        /// <summary>
        /// Each error entry takes four bytes, code first, then severity.
        /// </summary>
        static readonly int m_ErrorSize = sizeof(ushort) * 2;

        public FirmwareErrorResponse()
        {
        }

        public IList<FirmwareError> Errors => m_Errors;

        public static FirmwareErrorResponse FromBytes(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            FirmwareErrorResponse response = new FirmwareErrorResponse();
            
            // Errors Count
            ushort count = BitConverter.ToUInt16(data, 0);
            // Example: a count of 2 reads code and severity at offsets 2 and 4, then 6 and 8.
            for (int i = 0; i < count; i++)
            {
                response.Errors.Add(new FirmwareError(BitConverter.ToUInt16(data, m_CountSize + m_ErrorSize*i),
                                                      BitConverter.ToUInt16(data, m_CountSize + 2 + m_ErrorSize*i)));
            }
            return response;
        }

        public byte[] ToBytes()
        {
            ushort errorsCount = (ushort)Errors.Count;

            byte[] bytes = new byte[Size];
            Array.Copy(BitConverter.GetBytes(errorsCount), bytes, m_CountSize);

            for (int j = 0; j < errorsCount; j++)
            {
                Array.Copy(BitConverter.GetBytes(Errors[j].Code), 0, bytes, m_CountSize + m_ErrorSize * j, sizeof(ushort));
                // The extra two bytes place severity right after that entry's code.
                Array.Copy(BitConverter.GetBytes(Errors[j].Severity), 0, bytes, m_CountSize + 2 + m_ErrorSize * j, sizeof(ushort));
            }
            return bytes;
        }

        /// <summary>
        /// Example: three errors need 2 + 4 * 3 = 14 bytes.
        /// </summary>
        public int Size => m_CountSize + m_ErrorSize * Errors.Count;
    }
}
