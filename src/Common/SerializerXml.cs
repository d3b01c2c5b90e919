using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Handles XML serialization and deserialization easily.
    /// </summary>
    public static class SerializerXml
    {
        #region Internal serialization-related methods
        /// <summary>
        /// Serializers are cached by the type's full name, because constructing an XmlSerializer
        /// for a type is costly.
        /// </summary>
        private static readonly Dictionary<string, XmlSerializer> m_Serializers = new Dictionary<string, XmlSerializer>();
        private static readonly object m_SerializersLock = new object();

        private static XmlSerializer GetSerializer(System.Type type)
        {
            XmlSerializer serializer;
            // Lookup and creation happen under one lock, so only one serializer is built per type
            // name.
            lock (m_SerializersLock)
            {
                if (!m_Serializers.TryGetValue(type.FullName, out serializer))
                {
                    // This will throw an exception if the member variables of the class are not serializable.
                    serializer = new XmlSerializer(type);
                    m_Serializers[type.FullName] = serializer;
                }
            }

            return serializer;
        }

        /// <summary>
        /// Serializes an object to an XML formatted string.
        /// </summary>
        /// <param name="obj">An object whose type can be serialized by the XmlSerializer.</param>
        /// <returns>A string containing the XML representation of the object, or string.Empty if obj == null</returns>
        public static string Serialize(object obj)
        {
            string xmlText = string.Empty;
            if (obj != null)
            {
                // Uses the runtime type. An object of a derived class must be read back with
                // Deserialize of that same derived type.
                XmlSerializer serializer = GetSerializer(obj.GetType());
                using (StringWriter textWriter = new StringWriter())
                {
                    serializer.Serialize(textWriter, obj);
                    xmlText = textWriter.ToString();
                }
            }

            return xmlText;
        }

        /// <summary>
        /// Deserializes an object from an XML formatted string.
        /// </summary>
        /// <typeparam name="T">The type of the deserialized object</typeparam>
        /// <param name="xmlText">The serialized representation of the object as returned from Serialize.</param>
        /// <returns>The deserialized object</returns>
        public static T Deserialize<T>(string xmlText)
        {
            XmlSerializer serializer = GetSerializer(typeof(T));
            using (StringReader textReader = new StringReader(xmlText))
            {
                // Malformed XML or XML of another type throws InvalidOperationException. A null
                // xmlText throws when the reader is created.
                return (T)serializer.Deserialize(textReader);
            }

        }
        #endregion
    }
}
