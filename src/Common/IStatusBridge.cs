using System.Reflection;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Links the firmware status data of one command to the property it updates, as set up by the
    /// GetStatus and SetStatus attributes.
    /// </summary>
    public interface IStatusBridge
    {
        /// <summary>
        /// Gets or sets the property that is updated.
        /// </summary>
        PropertyInfo PropertyInfo { get; set; }

        /// <summary>
        /// Gets or sets the object that owns the property.
        /// </summary>
        object Target { get; set; }

        /// <summary>
        /// Gets the number of bytes the firmware sends for the status.
        /// </summary>
        int DataSize { get; }

        /// <summary>
        /// Updates the property from the firmware bytes.
        /// </summary>
        void UpdateProperty(byte[] data);

        /// <summary>
        /// Gets the converter from a set-property event to firmware bytes.
        /// </summary>
        IPropertyConverter PropertyConverter { get; }
    }
}
