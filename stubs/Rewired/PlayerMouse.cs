// Stand-in for Rewired.PlayerMouse and Rewired.UI.IMouseInputSource (the input library is not here): a player's
// on-screen pointer, handed to the UI input module as a mouse source; it holds its player and position.
using UnityEngine;

namespace Rewired.UI
{
    public interface IMouseInputSource
    {
        int playerId { get; }
        bool enabled { get; }
        Vector2 screenPosition { get; }
    }
}

namespace Rewired
{
    public sealed class PlayerMouse : UI.IMouseInputSource
    {
        public int playerId { get; set; }
        public bool enabled { get; set; } = true;
        public Vector2 screenPosition { get; set; }
    }
}
