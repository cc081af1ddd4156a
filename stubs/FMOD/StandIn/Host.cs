// The FMOD stand-in's own registry (the FMOD audio engine is not here): handles of the silent objects it hands out
// (event instances, descriptions, buses, sounds...) map to the state they keep. Tests and the start may call Reset
// between runs (the engine's Reset does it too) and FireTimelineMarker to play a timeline marker the way the engine would.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FMOD.Studio;

namespace FMOD.StandIn
{
    public static class Host
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<IntPtr, object> objects = new Dictionary<IntPtr, object>();
        private static long lastHandle;

        static Host()
        {
            UnityEngine.StandIn.Engine.Resetting += Reset;
        }

        internal static IntPtr Add(object state)
        {
            lock (gate)
            {
                IntPtr handle = new IntPtr(++lastHandle);
                objects[handle] = state;
                return handle;
            }
        }

        internal static T Get<T>(IntPtr handle) where T : class
        {
            lock (gate)
            {
                return handle != IntPtr.Zero && objects.TryGetValue(handle, out object state) ? state as T : null;
            }
        }

        internal static void Remove(IntPtr handle)
        {
            lock (gate)
            {
                objects.Remove(handle);
            }
        }

        /// <summary>Forgets every instance, description, bank, bus and value: handles given out before become invalid.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                objects.Clear();
            }
            StudioState.Reset();
            FMODUnity.RuntimeManager.ResetState();
        }

        /// <summary>Raises TIMELINE_MARKER on the instance's callback (if it asked for it), as the engine does when
        /// its timeline reaches a marker.</summary>
        public static RESULT FireTimelineMarker(EventInstance instance, string name, int position)
        {
            InstanceState state = Get<InstanceState>(instance.handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            IntPtr text = Marshal.StringToCoTaskMemUTF8(name);
            IntPtr properties = Marshal.AllocHGlobal(Marshal.SizeOf<TIMELINE_MARKER_PROPERTIES>());
            try
            {
                Marshal.StructureToPtr(new TIMELINE_MARKER_PROPERTIES { name = new StringWrapper(text), position = position }, properties, false);
                state.Raise(instance.handle, EVENT_CALLBACK_TYPE.TIMELINE_MARKER, properties);
            }
            finally
            {
                Marshal.FreeHGlobal(properties);
                Marshal.FreeCoTaskMem(text);
            }
            return RESULT.OK;
        }
    }
}
