// Stand-in for host namespaces that the drivers import but take nothing from; a namespace exists
// in an assembly only through a type, so each gets one internal placeholder.
namespace Mivotor.Chromeleon.Interfaces
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace CmDDK
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace CmDDK.BaseForm
{
	internal static class NamespacePlaceholder
	{
	}
}
