// Stand-in for NWH Dynamic Water Physics 2's NWH.DWP2.MovingObjects namespace (the plug-in is not here): the game
// imports it but uses none of its types, so it holds only this marker to exist.
namespace NWH.DWP2.MovingObjects
{
    internal static class NamespaceMarker
    {
    }
}
