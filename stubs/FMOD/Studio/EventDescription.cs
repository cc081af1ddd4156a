// Stand-in for FMOD.Studio.EventDescription (the FMOD audio engine is not here): one per event path (the same path
// gives the same description); its parameters are described on demand, with IDs derived from their names.
using System;
using FMOD.StandIn;

namespace FMOD.Studio
{
    public struct EventDescription
    {
        public IntPtr handle;

        public EventDescription(IntPtr ptr)
        {
            handle = ptr;
        }

        private DescriptionState State => Host.Get<DescriptionState>(handle);

        public bool isValid() => State != null;

        public RESULT getParameterDescriptionByName(string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = default;
            if (State == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            parameter = StudioState.Describe(name, false);
            return RESULT.OK;
        }

        public RESULT createInstance(out EventInstance instance)
        {
            DescriptionState state = State;
            instance = default;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            InstanceState created = new InstanceState { Description = state };
            instance = new EventInstance(Host.Add(created));
            return RESULT.OK;
        }
    }
}
