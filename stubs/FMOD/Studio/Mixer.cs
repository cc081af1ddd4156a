// Stand-in for FMOD.Studio.Bus and FMOD.Studio.VCA (the FMOD audio engine is not here): each path's bus or VCA keeps
// the volume set on it (1 until set).
using System;
using FMOD.StandIn;

namespace FMOD.Studio
{
    public struct Bus
    {
        public IntPtr handle;

        public Bus(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid() => Host.Get<MixerState>(handle) != null;
        public RESULT setVolume(float volume) => MixerState.SetVolume(handle, volume);
        public RESULT getVolume(out float volume, out float finalvolume) => MixerState.GetVolume(handle, out volume, out finalvolume);
    }

    public struct VCA
    {
        public IntPtr handle;

        public VCA(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid() => Host.Get<MixerState>(handle) != null;
        public RESULT setVolume(float volume) => MixerState.SetVolume(handle, volume);
        public RESULT getVolume(out float volume, out float finalvolume) => MixerState.GetVolume(handle, out volume, out finalvolume);
    }
}
