// Stand-in for FMODUnity.StudioEventEmitter (the FMOD audio engine is not here): a component that plays its event
// silently on its game events (start, enable, disable, destroy) or when told, on top of a kept event instance.
using System;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public enum EmitterGameEvent
    {
        None,
        ObjectStart,
        ObjectDestroy,
        ObjectEnable,
        ObjectDisable
    }

    [Serializable]
    public class ParamRef
    {
        public string Name;
        public float Value;
    }

    public class StudioEventEmitter : MonoBehaviour
    {
        [EventRef] public string Event = "";
        public EmitterGameEvent PlayEvent = EmitterGameEvent.None;
        public EmitterGameEvent StopEvent = EmitterGameEvent.None;
        public bool AllowFadeout = true;
        public bool TriggerOnce;
        public ParamRef[] Params = new ParamRef[0];
        public bool OverrideAttenuation;
        public float OverrideMinDistance = -1f;
        public float OverrideMaxDistance = -1f;

        protected EventInstance instance;
        private bool hasTriggered;

        private void Start()
        {
            HandleGameEvent(EmitterGameEvent.ObjectStart);
        }

        private void OnEnable()
        {
            HandleGameEvent(EmitterGameEvent.ObjectEnable);
        }

        private void OnDisable()
        {
            HandleGameEvent(EmitterGameEvent.ObjectDisable);
        }

        private void OnDestroy()
        {
            HandleGameEvent(EmitterGameEvent.ObjectDestroy);
            if (instance.isValid())
            {
                instance.stop(STOP_MODE.IMMEDIATE);
                instance.release();
                instance.clearHandle();
            }
        }

        private void HandleGameEvent(EmitterGameEvent gameEvent)
        {
            if (gameEvent == EmitterGameEvent.None)
            {
                return;
            }
            if (PlayEvent == gameEvent)
            {
                Play();
            }
            if (StopEvent == gameEvent)
            {
                Stop();
            }
        }

        public void Play()
        {
            if ((TriggerOnce && hasTriggered) || string.IsNullOrEmpty(Event))
            {
                return;
            }
            // The kept instance is reused for every play, whereas FMOD for Unity lets a one-shot
            // event's previous instance play out and creates a new one.
            if (!instance.isValid())
            {
                instance = RuntimeManager.CreateInstance(Event);
                RuntimeManager.AttachInstanceToGameObject(instance, transform, GetComponent<Rigidbody>());
                if (OverrideAttenuation)
                {
                    instance.setProperty(EVENT_PROPERTY.MINIMUM_DISTANCE, OverrideMinDistance);
                    instance.setProperty(EVENT_PROPERTY.MAXIMUM_DISTANCE, OverrideMaxDistance);
                }
            }
            foreach (ParamRef param in Params)
            {
                instance.setParameterByName(param.Name, param.Value);
            }
            instance.start();
            hasTriggered = true;
        }

        /// <summary>
        /// Only stops the instance, which stays valid for the next Play, whereas FMOD for Unity's
        /// Stop also releases it.
        /// </summary>
        public void Stop()
        {
            if (instance.isValid())
            {
                instance.stop(AllowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            }
        }
    }
}
