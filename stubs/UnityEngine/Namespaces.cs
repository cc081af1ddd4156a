// Stand-ins for engine namespaces that the game's files import but whose types they do not use (the engine is not
// here): each holds only a marker so that the namespace exists.
namespace UnityEngine.Assertions
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Networking
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Serialization
{
    internal static class NamespaceMarker
    {
    }
}

namespace Unity.Burst
{
    internal static class NamespaceMarker
    {
    }
}

namespace Unity.Profiling
{
    internal static class NamespaceMarker
    {
    }
}
