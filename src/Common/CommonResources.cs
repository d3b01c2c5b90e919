/*
 * Looks up named objects in one of four resource tables, chosen by ResourcesType, and reports
 * whether each lookup succeeded. GetResource wraps TryGetResource and keeps only the value.
 */
using Mivotor.Chromeleon.DDK.IC.Common.Properties;
using System;
using System.Resources;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public static class CommonResources
  {
    public static bool TryGetResource<T>(ResourcesType resourcesType, string name, out T value)
    {
      // A null or empty name throws at once instead of returning false.
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentException("Passed resource name is either null or empty", name);
      }

      value = default(T);
      var foundResource = false;

      try
      {
        switch (resourcesType)
        {
          case ResourcesType.Resources:
            // A resource that is not of type T is not caught here, so the cast exception reaches
            // the caller; a missing resource leaves null, and the lookup counts as not found.
            value = (T)Resources.ResourceManager.GetObject(name);
            foundResource = value != null;
            break;
          case ResourcesType.HelpId:
            value = (T)HelpId.ResourceManager.GetObject(name);
            foundResource = value != null;
            break;
          case ResourcesType.Error:
            value = (T)Error.ResourceManager.GetObject(name);
            foundResource = value != null;
            break;
          case ResourcesType.WellnessHelpId:
            value = (T)WellnessHelpId.ResourceManager.GetObject(name);
            foundResource = value != null;
            break;
          // A ResourcesType value that has no case here returns false with default(T).
          default:
            value = default(T);
            break;
        }
      }
      catch (MissingManifestResourceException)
      {
        value = default(T);
      }

      return foundResource;
    }

    /// <summary>
    /// The success flag is dropped, so a resource that is not found comes back as default(T), for
    /// example null when T is string.
    /// </summary>
    public static T GetResource<T>(ResourcesType resourcesType, string name)
    {
      var result = default(T);
      TryGetResource<T>(resourcesType, name, out result);
      return result;
    }
  }
}
