// Stand-in for Rewired.PlayerMouse and Rewired.UI.IMouseInputSource (the input library is not here): a player's
// on-screen pointer, handed to the UI input module as a mouse source.
namespace Rewired.UI
{
    public interface IMouseInputSource
    {
    }
}

namespace Rewired
{
    public sealed class PlayerMouse : UI.IMouseInputSource
    {
    }
}
