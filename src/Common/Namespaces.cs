// Namespaces that files import but that hold none of their own types. Each one must exist for the
// using directive to compile; the placeholder type only makes it exist.

namespace Mivotor.Chromeleon.DDK.IC.Common.Attributes
{
    /// <summary>Placeholder: the namespace is imported by Communication/StatusBridge.cs.</summary>
    internal static class NamespacePlaceholder { }
}

namespace Mivotor.Chromeleon.DDK.IC.Common.Status
{
    /// <summary>Placeholder: the namespace is imported by SharedHelper.cs.</summary>
    internal static class NamespacePlaceholder { }
}

namespace Mivotor.Chromeleon.DDK.IC.Common.Dialogs
{
    /// <summary>Placeholder: the namespace is imported by EDDevice.cs.</summary>
    internal static class NamespacePlaceholder { }
}

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication.Emulation
{
    /// <summary>Placeholder: the namespace is imported by EDCalibration.cs.</summary>
    internal static class NamespacePlaceholder { }
}

namespace Mivotor.Chromeleon.DDK.IC.Common.Communication.Contracts
{
    /// <summary>
    /// Placeholder: the namespace is imported as "Contracts" inside namespace
    /// ...Common.Communication by Communication/Emulator.cs, GetStatusAttribute.cs and
    /// SetStatusAttribute.cs.
    /// </summary>
    internal static class NamespacePlaceholder { }
}

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Helper
{
    /// <summary>Placeholder: the namespace is imported by DetectorChannel.cs.</summary>
    internal static class NamespacePlaceholder { }
}

namespace Mivotor.Chromeleon.DDK.IC.Common.Driver.Symbols
{
    /// <summary>Placeholder: the namespace is imported by DetectorChannel.cs.</summary>
    internal static class NamespacePlaceholder { }
}
