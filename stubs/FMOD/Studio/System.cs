// Stand-in for FMOD.Studio.System (the FMOD audio engine is not here): the one studio system; global parameters,
// buses, VCAs, events and listeners hold what is set on them; update() has nothing to mix.
using System;
using FMOD.StandIn;

namespace FMOD.Studio
{
    public struct System
    {
        public IntPtr handle;

        public System(IntPtr ptr)
        {
            handle = ptr;
        }

        private bool Live => handle != IntPtr.Zero && handle == StudioState.StudioSystem;

        /// <summary>
        /// Only checks the handle here; FMOD's own update also runs queued commands.
        /// </summary>
        public RESULT update()
        {
            return Live ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!Live)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // Any non-empty name is taken here, whereas FMOD fails on a name that no loaded bank
            // defines.
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            StudioState.ParameterId(name);
            lock (StudioState.GlobalParameters)
            {
                StudioState.GlobalParameters[name] = value;
            }
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            if (!Live)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (name != null)
            {
                lock (StudioState.GlobalParameters)
                {
                    StudioState.GlobalParameters.TryGetValue(name, out value);
                }
            }
            return RESULT.OK;
        }

        public RESULT setNumListeners(int numlisteners)
        {
            if (!Live)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (numlisteners < 1 || numlisteners > 8)
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            StudioState.NumListeners = numlisteners;
            return RESULT.OK;
        }

        public RESULT getEventByID(Guid id, out EventDescription _event)
        {
            DescriptionState state = Live ? StudioState.GetEvent(id) : null;
            _event = new EventDescription(state != null ? state.Handle : IntPtr.Zero);
            return !Live ? RESULT.ERR_INVALID_HANDLE : state != null ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        public RESULT getBus(string path, out Bus bus)
        {
            // Any path under bus:/ (or vca:/ below) counts as found in this stub, whereas FMOD
            // finds only the buses and VCAs of loaded banks.
            bool found = Live && path != null && path.StartsWith("bus:/", StringComparison.OrdinalIgnoreCase);
            bus = new Bus(found ? StudioState.GetMixer(path) : IntPtr.Zero);
            return !Live ? RESULT.ERR_INVALID_HANDLE : found ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        public RESULT getVCA(string path, out VCA vca)
        {
            bool found = Live && path != null && path.StartsWith("vca:/", StringComparison.OrdinalIgnoreCase);
            vca = new VCA(found ? StudioState.GetMixer(path) : IntPtr.Zero);
            return !Live ? RESULT.ERR_INVALID_HANDLE : found ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }
    }
}
