// Stand-ins for Unity package namespaces that the game's files import but whose types they do not use (the packages
// are not here): each holds only a marker so that the namespace exists.
namespace UnityEngine.Localization.PropertyVariants.TrackedProperties
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    internal static class NamespaceMarker
    {
    }
}
