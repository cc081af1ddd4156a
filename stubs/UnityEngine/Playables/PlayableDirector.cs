// Stand-in for UnityEngine.Playables.PlayableDirector (the engine is not here): it holds its time; there is no timeline
// asset, so its duration is 0 and playing it changes nothing.
using System;

namespace UnityEngine.Playables
{
    public partial class PlayableDirector : Behaviour
    {
        public double time { get; set; }
        public double duration => 0d;

        public void Play()
        {
        }

        public void Stop() => time = 0d;
    }
}
