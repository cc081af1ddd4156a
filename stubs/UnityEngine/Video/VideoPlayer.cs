// Stand-in for UnityEngine.Video.VideoPlayer (the engine is not here): no video is decoded, so there is no clip
// length and the end of a clip is never reached; the playback time and the event handlers are kept.
using System;

namespace UnityEngine.Video
{
    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        public double length => 0.0;
        public double time { get; set; }
    }
}
