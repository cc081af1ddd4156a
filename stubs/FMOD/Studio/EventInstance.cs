// Stand-in for FMOD.Studio.EventInstance (the FMOD audio engine is not here): a handle to a silent instance that keeps
// its parameters, volume, pitch, pause, 3D attributes, timeline position, properties, callback and playback state
// (start -> PLAYING, stop -> STOPPED); after release the handle is invalid and calls return ERR_INVALID_HANDLE.
using System;
using FMOD.StandIn;

namespace FMOD.Studio
{
    public struct EventInstance
    {
        public IntPtr handle;

        public EventInstance(IntPtr ptr)
        {
            handle = ptr;
        }

        private InstanceState State => Host.Get<InstanceState>(handle);

        // Applies a change to the kept state; a released (or never created) instance answers ERR_INVALID_HANDLE.
        private RESULT Change(Action<InstanceState> change)
        {
            InstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            change(state);
            return RESULT.OK;
        }

        public void clearHandle() => handle = IntPtr.Zero;
        public bool isValid() => State != null;

        public RESULT start()
        {
            InstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // The state becomes PLAYING and the callback runs inside this call. In FMOD, both
            // follow on a later system update.
            bool restarted = state.State == PLAYBACK_STATE.PLAYING;
            state.State = PLAYBACK_STATE.PLAYING;
            state.TimelinePosition = 0;
            state.Raise(handle, restarted ? EVENT_CALLBACK_TYPE.RESTARTED : EVENT_CALLBACK_TYPE.STARTED, IntPtr.Zero);
            return RESULT.OK;
        }

        // No sound plays, so a fade-out has nothing to fade: both modes stop at once.
        public RESULT stop(STOP_MODE mode)
        {
            InstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (state.State != PLAYBACK_STATE.STOPPED)
            {
                state.State = PLAYBACK_STATE.STOPPED;
                state.Raise(handle, EVENT_CALLBACK_TYPE.STOPPED, IntPtr.Zero);
            }
            return RESULT.OK;
        }

        public RESULT release()
        {
            InstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // The instance is removed at once, even while playing. FMOD keeps a playing instance
            // until it stops and destroys it only then.
            Host.Remove(handle);
            state.Raise(handle, EVENT_CALLBACK_TYPE.DESTROYED, IntPtr.Zero);
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            InstanceState s = State;
            state = s != null ? s.State : PLAYBACK_STATE.STOPPED;
            return s != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            InstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // Any name is accepted and given an ID. FMOD answers ERR_EVENT_NOTFOUND for a
            // parameter the event does not have.
            StudioState.ParameterId(name);
            state.Parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            InstanceState state = State;
            value = 0f;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (name != null)
            {
                state.Parameters.TryGetValue(name, out value);
            }
            return RESULT.OK;
        }

        public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
        {
            string name = StudioState.ParameterName(id);
            if (State == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return name != null ? setParameterByName(name, value, ignoreseekspeed) : RESULT.ERR_INVALID_PARAM;
        }

        public RESULT setVolume(float volume) => Change(x => x.Volume = volume);

        public RESULT getVolume(out float volume)
        {
            InstanceState state = State;
            volume = state != null ? state.Volume : 0f;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPitch(float pitch) => Change(x => x.Pitch = pitch);

        public RESULT getPitch(out float pitch)
        {
            InstanceState state = State;
            pitch = state != null ? state.Pitch : 0f;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPaused(bool paused) => Change(x => x.Paused = paused);

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => Change(x => x.Attributes = attributes);

        public RESULT setTimelinePosition(int position) => Change(x => x.TimelinePosition = position);

        public RESULT getTimelinePosition(out int position)
        {
            InstanceState state = State;
            position = state != null ? state.TimelinePosition : 0;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setListenerMask(uint mask) => Change(x => x.ListenerMask = mask);

        // A sustain point has no timeline to hold here: the cue is accepted and nothing else changes.
        public RESULT triggerCue()
        {
            return State != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setProperty(EVENT_PROPERTY index, float value)
        {
            InstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Properties[index] = value;
            return RESULT.OK;
        }

        public RESULT setCallback(EVENT_CALLBACK callback, EVENT_CALLBACK_TYPE callbackmask = EVENT_CALLBACK_TYPE.ALL)
        {
            InstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Callback = callback;
            state.CallbackMask = callback != null ? callbackmask : 0;
            return RESULT.OK;
        }
    }
}
