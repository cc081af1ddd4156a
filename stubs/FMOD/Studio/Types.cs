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

    /// <summary>
    /// Only two of FMOD's playback states are declared; sustaining, starting and stopping are left
    /// out.
    /// </summary>
    public enum PLAYBACK_STATE : int
    {
        PLAYING,
        STOPPED = 2
    }

    public enum EVENT_PROPERTY : int
    {
        MINIMUM_DISTANCE = 3,
        MAXIMUM_DISTANCE = 4
    }

    [Flags]
    public enum EVENT_CALLBACK_TYPE : uint
    {
        DESTROYED = 0x00000002,
        STARTED = 0x00000008,
        RESTARTED = 0x00000010,
        STOPPED = 0x00000020,
        TIMELINE_MARKER = 0x00000800,
        ALL = 0xFFFFFFFF
    }

    public delegate RESULT EVENT_CALLBACK(EVENT_CALLBACK_TYPE type, IntPtr _event, IntPtr parameters);

    /// <summary>
    /// Only the game-controlled type is declared; FMOD's automatic parameter types are left out.
    /// </summary>
    public enum PARAMETER_TYPE : int
    {
        GAME_CONTROLLED
    }

    [Flags]
    public enum PARAMETER_FLAGS : uint
    {
        GLOBAL = 0x00000004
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
