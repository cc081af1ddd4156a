// Stand-in for the FMOD for Unity lookup exceptions (the FMOD audio engine is not here): thrown, as the integration
// does, when a path names no event, bus or VCA.
using System;

namespace FMODUnity
{
    public class EventNotFoundException : Exception
    {
        public Guid Guid;
        public string Path;

        public EventNotFoundException(string path) : base("[FMOD] Event not found '" + path + "'")
        {
            Path = path;
        }

        public EventNotFoundException(Guid guid) : base("[FMOD] Event not found " + guid.ToString("B"))
        {
            Guid = guid;
        }
    }

    public class BusNotFoundException : Exception
    {
        public string Path;

        public BusNotFoundException(string path) : base("[FMOD] Bus not found '" + path + "'")
        {
            Path = path;
        }
    }

    public class VCANotFoundException : Exception
    {
        public string Path;

        public VCANotFoundException(string path) : base("[FMOD] VCA not found '" + path + "'")
        {
            Path = path;
        }
    }
}
