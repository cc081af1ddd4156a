// State kept by the FMOD Studio stand-in (the FMOD audio engine is not here): events, instances, buses, VCAs, banks
// banks and global parameters hold what is set on them; nothing is heard.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FMOD.StandIn;

namespace FMOD.Studio
{
    internal sealed class DescriptionState
    {
        public string Path;
        public Guid Id;
        public IntPtr Handle;
    }

    internal sealed class InstanceState
    {
        public DescriptionState Description;
        public readonly Dictionary<string, float> Parameters = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public float Volume = 1f;
        public float Pitch = 1f;
        public bool Paused;
        public ATTRIBUTES_3D Attributes;
        public int TimelinePosition;
        public readonly Dictionary<EVENT_PROPERTY, float> Properties = new Dictionary<EVENT_PROPERTY, float>();
        public uint ListenerMask = 0xFFFFFFFF;
        public PLAYBACK_STATE State = PLAYBACK_STATE.STOPPED;
        public EVENT_CALLBACK Callback;
        public EVENT_CALLBACK_TYPE CallbackMask;

        public void Raise(IntPtr handle, EVENT_CALLBACK_TYPE type, IntPtr parameters)
        {
            if (Callback != null && (CallbackMask & type) != 0)
            {
                Callback(type, handle, parameters);
            }
        }
    }

    internal sealed class MixerState
    {
        public string Path;
        public float Volume = 1f;

        public static RESULT SetVolume(IntPtr handle, float volume)
        {
            MixerState state = Host.Get<MixerState>(handle);
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Volume = volume;
            return RESULT.OK;
        }

        public static RESULT GetVolume(IntPtr handle, out float volume, out float finalvolume)
        {
            MixerState state = Host.Get<MixerState>(handle);
            volume = finalvolume = state != null ? state.Volume : 0f;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    internal static class StudioState
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, PARAMETER_ID> parameterIds = new Dictionary<string, PARAMETER_ID>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<PARAMETER_ID, string> parameterNames = new Dictionary<PARAMETER_ID, string>();
        private static readonly Dictionary<string, IntPtr> nativeNames = new Dictionary<string, IntPtr>();
        private static readonly Dictionary<Guid, DescriptionState> events = new Dictionary<Guid, DescriptionState>();
        private static readonly Dictionary<string, IntPtr> mixers = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> banks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static IntPtr studioSystem;
        private static IntPtr coreSystem;
        private static IntPtr masterGroup;

        public static readonly Dictionary<string, float> GlobalParameters = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public static int NumListeners = 1;

        public static void Reset()
        {
            lock (gate)
            {
                events.Clear();
                mixers.Clear();
                banks.Clear();
                GlobalParameters.Clear();
                NumListeners = 1;
                studioSystem = IntPtr.Zero;
                coreSystem = IntPtr.Zero;
                masterGroup = IntPtr.Zero;
            }
        }

        public static IntPtr StudioSystem
        {
            get { lock (gate) { return studioSystem != IntPtr.Zero ? studioSystem : studioSystem = Host.Add(new object()); } }
        }

        public static IntPtr CoreSystem
        {
            get { lock (gate) { return coreSystem != IntPtr.Zero ? coreSystem : coreSystem = Host.Add(new object()); } }
        }

        public static IntPtr MasterChannelGroup
        {
            get { lock (gate) { return masterGroup != IntPtr.Zero ? masterGroup : masterGroup = Host.Add(new object()); } }
        }

        // An event path names an event or snapshot; its GUID is derived from the path (the same path, the same GUID).
        public static bool IsEventPath(string path)
        {
            return path != null && (path.StartsWith("event:/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("snapshot:/", StringComparison.OrdinalIgnoreCase));
        }

        public static Guid PathToGuid(string path)
        {
            if (path != null && path.StartsWith("{") && Guid.TryParse(path, out Guid parsed))
            {
                return parsed;
            }
            if (!IsEventPath(path))
            {
                return Guid.Empty;
            }
            Guid id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())));
            lock (gate)
            {
                // Any event path gets a description here. FMOD only knows events in loaded banks
                // and reports ERR_EVENT_NOTFOUND for other paths.
                if (!events.ContainsKey(id))
                {
                    DescriptionState state = new DescriptionState { Path = path, Id = id };
                    state.Handle = Host.Add(state);
                    events[id] = state;
                }
            }
            return id;
        }

        public static DescriptionState GetEvent(Guid id)
        {
            if (id == Guid.Empty)
            {
                return null;
            }
            lock (gate)
            {
                // An unknown GUID also gets an empty description in this stub, where FMOD would
                // find none.
                if (!events.TryGetValue(id, out DescriptionState state))
                {
                    state = new DescriptionState { Id = id };
                    state.Handle = Host.Add(state);
                    events[id] = state;
                }
                return state;
            }
        }

        public static IntPtr GetMixer(string path)
        {
            lock (gate)
            {
                if (!mixers.TryGetValue(path, out IntPtr handle))
                {
                    handle = Host.Add(new MixerState { Path = path });
                    mixers[path] = handle;
                }
                return handle;
            }
        }

        public static void LoadBank(string name)
        {
            lock (gate)
            {
                // Only the name is recorded. No bank file is read, so events never depend on which
                // banks are loaded.
                banks.Add(name);
            }
        }

        // A parameter's ID is derived from its name, so descriptions, instances and the system agree on it.
        public static PARAMETER_ID ParameterId(string name)
        {
            lock (gate)
            {
                if (!parameterIds.TryGetValue(name, out PARAMETER_ID id))
                {
                    byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant()));
                    id = new PARAMETER_ID { data1 = BitConverter.ToUInt32(hash, 0), data2 = BitConverter.ToUInt32(hash, 4) };
                    parameterIds[name] = id;
                    parameterNames[id] = name;
                    nativeNames[name] = Marshal.StringToCoTaskMemUTF8(name);
                }
                return id;
            }
        }

        public static string ParameterName(PARAMETER_ID id)
        {
            lock (gate)
            {
                return parameterNames.TryGetValue(id, out string name) ? name : null;
            }
        }

        public static PARAMETER_DESCRIPTION Describe(string name, bool global)
        {
            PARAMETER_ID id = ParameterId(name);
            IntPtr text;
            lock (gate)
            {
                text = nativeNames[parameterNames[id]];
            }
            // Every parameter reads as game-controlled, from 0 to 1 with default 0, whatever range
            // the bank gives it in FMOD.
            return new PARAMETER_DESCRIPTION
            {
                name = new StringWrapper(text),
                id = id,
                minimum = 0f,
                maximum = 1f,
                defaultvalue = 0f,
                type = PARAMETER_TYPE.GAME_CONTROLLED,
                flags = global ? PARAMETER_FLAGS.GLOBAL : 0
            };
        }
    }
}
