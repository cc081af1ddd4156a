// Stand-in for the FMOD core API's System, Sound, Channel, ChannelGroup and MODE (the FMOD audio engine is not here):
// a sound is "created" from a file that exists and plays silently on a channel that keeps its volume and pause;
// releasing the sound ends its channels.
using System;
using System.Collections.Generic;
using System.IO;
using FMOD.StandIn;

namespace FMOD
{
    [Flags]
    public enum MODE : uint
    {
        CREATESAMPLE = 0x00000100
    }

    internal sealed class SoundState
    {
        public string Path;
        public readonly List<IntPtr> Channels = new List<IntPtr>();
    }

    internal sealed class ChannelState
    {
        public float Volume = 1f;
        public bool Paused;
    }

    public struct System
    {
        public IntPtr handle;

        public System(IntPtr ptr)
        {
            handle = ptr;
        }

        private bool Live => handle != IntPtr.Zero && handle == Studio.StudioState.CoreSystem;

        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            if (!Live)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // This stub only checks that the file exists. FMOD also opens and decodes the file and
            // fails on data it cannot read.
            if (!File.Exists(name))
            {
                return RESULT.ERR_FILE_NOTFOUND;
            }
            sound = new Sound(Host.Add(new SoundState { Path = name }));
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            channelgroup = new ChannelGroup(Live ? Studio.StudioState.MasterChannelGroup : IntPtr.Zero);
            return Live ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        /// <summary>
        /// The channel group is ignored in this stub. FMOD routes the new channel into that group.
        /// </summary>
        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            SoundState state = Host.Get<SoundState>(sound.handle);
            if (!Live || state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            channel = new Channel(Host.Add(new ChannelState { Paused = paused }));
            state.Channels.Add(channel.handle);
            return RESULT.OK;
        }
    }

    public struct Sound
    {
        public IntPtr handle;

        public Sound(IntPtr ptr)
        {
            handle = ptr;
        }

        public RESULT release()
        {
            SoundState state = Host.Get<SoundState>(handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            foreach (IntPtr channel in state.Channels)
            {
                Host.Remove(channel);
            }
            Host.Remove(handle);
            return RESULT.OK;
        }
    }

    public struct Channel
    {
        public IntPtr handle;

        public Channel(IntPtr ptr)
        {
            handle = ptr;
        }

        public RESULT setVolume(float volume)
        {
            ChannelState state = Host.Get<ChannelState>(handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Volume = volume;
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            ChannelState state = Host.Get<ChannelState>(handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Paused = paused;
            return RESULT.OK;
        }
    }

    public struct ChannelGroup
    {
        public IntPtr handle;

        public ChannelGroup(IntPtr ptr)
        {
            handle = ptr;
        }
    }
}
