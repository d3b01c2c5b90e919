using System;
using System.Globalization;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
    public abstract partial class ModuleDataBase
    {
        /// <summary>
        /// Returns the singleton instance as T. Only one data class exists per process, so asking
        /// for another type than the one created is an error.
        /// </summary>
        /// <typeparam name="T">The type of the class that is derived from ModuleDataBase</typeparam>
        /// <exception cref="InvalidOperationException">The instance is not a T.</exception>
        private static T GetValidatedInstance<T>()
        {
            if (m_Instance is T)
            {
                return (T)(object)m_Instance;
            }

            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                "The module data instance is of type {0}, not {1}.", m_Instance.GetType(), typeof(T)));
        }
    }
}
