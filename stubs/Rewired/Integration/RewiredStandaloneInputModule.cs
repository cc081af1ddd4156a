// Stand-in for Rewired.Integration.UnityUI.RewiredStandaloneInputModule (the input library is not here): the UI input
// module holds its player settings and mouse sources; with no devices it raises no pointer or navigation events.
using System.Collections.Generic;
using Rewired.UI;
using UnityEngine.EventSystems;

namespace Rewired.Integration.UnityUI
{
    public abstract class RewiredPointerInputModule : BaseInputModule
    {
        private readonly List<IMouseInputSource> mouseInputSources = new List<IMouseInputSource>();

        public void AddMouseInputSource(IMouseInputSource source)
        {
            if (source != null && !mouseInputSources.Contains(source))
            {
                mouseInputSources.Add(source);
            }
        }

        public void RemoveMouseInputSource(IMouseInputSource source)
        {
            mouseInputSources.Remove(source);
        }
    }

    public class RewiredStandaloneInputModule : RewiredPointerInputModule
    {
        public bool UseAllRewiredGamePlayers { get; set; }
        public bool UseRewiredSystemPlayer { get; set; }
        public bool UsePlayingPlayersOnly { get; set; }
        public bool allowMouseInput { get; set; } = true;

        public override void Process()
        {
        }
    }
}
