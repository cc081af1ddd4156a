// Stand-in for the FMOD.Studio enums, structs and callback type (the FMOD audio engine is not here): plain data with
// the engine's documented values.
using System;
using System.Runtime.InteropServices;

namespace FMOD.Studio
{
    public enum STOP_MODE : int
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public enum PLAYBACK_STATE : int
    {
        PLAYING,
        SUSTAINING,
        STOPPED,
        STARTING,
        STOPPING
    }

    public enum EVENT_PROPERTY : int
    {
        CHANNELPRIORITY,
        SCHEDULE_DELAY,
        SCHEDULE_LOOKAHEAD,
        MINIMUM_DISTANCE,
        MAXIMUM_DISTANCE,
        COOLDOWN,
        MAX
    }

    public enum LOADING_STATE : int
    {
        UNLOADING,
        UNLOADED,
        LOADING,
        LOADED,
        ERROR
    }

    [Flags]
    public enum EVENT_CALLBACK_TYPE : uint
    {
        CREATED = 0x00000001,
        DESTROYED = 0x00000002,
        STARTING = 0x00000004,
        STARTED = 0x00000008,
        RESTARTED = 0x00000010,
        STOPPED = 0x00000020,
        START_FAILED = 0x00000040,
        TIMELINE_MARKER = 0x00000800,
        TIMELINE_BEAT = 0x00001000,
        ALL = 0xFFFFFFFF
    }

    public delegate RESULT EVENT_CALLBACK(EVENT_CALLBACK_TYPE type, IntPtr _event, IntPtr parameters);

    public enum PARAMETER_TYPE : int
    {
        GAME_CONTROLLED,
        AUTOMATIC_DISTANCE,
        AUTOMATIC_EVENT_CONE_ANGLE,
        AUTOMATIC_EVENT_ORIENTATION,
        AUTOMATIC_DIRECTION,
        AUTOMATIC_ELEVATION,
        AUTOMATIC_LISTENER_ORIENTATION,
        AUTOMATIC_SPEED,
        AUTOMATIC_SPEED_ABSOLUTE,
        AUTOMATIC_DISTANCE_NORMALIZED,
        MAX
    }

    [Flags]
    public enum PARAMETER_FLAGS : uint
    {
        READONLY = 0x00000001,
        AUTOMATIC = 0x00000002,
        GLOBAL = 0x00000004,
        DISCRETE = 0x00000008,
        LABELED = 0x00000010
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PARAMETER_ID : IEquatable<PARAMETER_ID>
    {
        public uint data1;
        public uint data2;

        public bool Equals(PARAMETER_ID other) => data1 == other.data1 && data2 == other.data2;
        public override bool Equals(object obj) => obj is PARAMETER_ID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(data1, data2);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PARAMETER_DESCRIPTION
    {
        public StringWrapper name;
        public PARAMETER_ID id;
        public float minimum;
        public float maximum;
        public float defaultvalue;
        public PARAMETER_TYPE type;
        public PARAMETER_FLAGS flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TIMELINE_MARKER_PROPERTIES
    {
        public StringWrapper name;
        public int position;
    }
}
