// Stand-ins for plug-in namespaces that the game's files import but whose types they do not use (the plug-ins are
// not here): each holds only a marker so that the namespace exists.
namespace Triangle
{
    internal static class NamespaceMarker
    {
    }
}

namespace SynoNo
{
    internal static class NamespaceMarker
    {
    }
}
