// Stand-in for the modding SDK's Modding namespace (the SDK is not here): the game's camera scripts import it but use
// none of its types, so it holds only this marker to exist.
namespace Modding
{
    internal static class NamespaceMarker
    {
    }
}
