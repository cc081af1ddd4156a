// The engine's frame loop, driven by start/ and the tests (the engine itself is not here): SKELETON, signatures only;
// filled in by the engine stand-in work.
using System;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Runs this many frames: fixed steps of 0.02 s and frames of 1/60 s, advancing Time.</summary>
        public static void Step(int frames) => throw new NotImplementedException();

        /// <summary>Destroys every object and clears every registry, for the next test.</summary>
        public static void Reset() => throw new NotImplementedException();

        /// <summary>Registers what Resources.Load and Addressables return for this path.</summary>
        public static void AddResource(string path, Object asset) => throw new NotImplementedException();

        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; internal set; }
    }
}
