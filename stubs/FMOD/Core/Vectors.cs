// Stand-in for FMOD.VECTOR, FMOD.ATTRIBUTES_3D and FMOD.StringWrapper (the FMOD audio engine is not here): plain data.
using System;
using System.Runtime.InteropServices;

namespace FMOD
{
    [StructLayout(LayoutKind.Sequential)]
    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR velocity;
        public VECTOR forward;
        public VECTOR up;
    }

    // A pointer to a UTF-8 string owned by the engine, read as a string.
    [StructLayout(LayoutKind.Sequential)]
    public struct StringWrapper
    {
        private IntPtr nativeUtf8Ptr;

        public StringWrapper(IntPtr ptr)
        {
            nativeUtf8Ptr = ptr;
        }

        public static implicit operator string(StringWrapper fstring)
        {
            return fstring.nativeUtf8Ptr == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(fstring.nativeUtf8Ptr);
        }
    }
}
