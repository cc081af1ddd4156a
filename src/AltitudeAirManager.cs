/*
 * Plays a looping 2D ambience event whose DistanceToGround parameter follows how high the outdoor
 * gameplay cameras are. Start creates and starts the event and caches the parameter id. Update
 * refreshes the value every half second, and OnDestroy stops and releases the event.
 */
using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;

    [DisallowMultipleComponent]
    [UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateAutomatically)]
    public class AltitudeAirManager : UnitySingleton<AltitudeAirManager>
    {
        const string SoundPath = "event:/Ambience/Amb_2D_AltitudeAir";
        /// <summary>
        /// Seconds between parameter updates, which throttles the camera scan.
        /// </summary>
        const float Interval = 0.5f;

        EventInstance soundInstance;
        PARAMETER_ID soundInstance_DistanceToGround;
        float time = 0f;

        private void Start()
        {
            soundInstance = FMODUnity.RuntimeManager.CreateInstance(SoundPath);
            soundInstance.start();

            PARAMETER_DESCRIPTION distanceToGround;
            // The id is looked up once by name, so Update can set the parameter by id.
            FMODUnity.RuntimeManager.GetEventDescription(SoundPath).getParameterDescriptionByName("DistanceToGround", out distanceToGround);
            soundInstance_DistanceToGround = distanceToGround.id;
        }

        private void Update()
        {
            // time holds the moment of the last update, so the first update comes once Time.time
            // reaches 0.5.
            if (Time.time - time >= Interval)
            {
                time = Time.time;

                float distanceToGround = 0f;
                int cameraCount = 0;
                GameplayCameraManager gameplayCameraManager = UnitySingleton<GameplayCameraManager>.Instance;
                List<GameplayCamera> cameras = gameplayCameraManager.GetCameras();
                for (int c = 0; c < cameras.Count; c++)
                {
                    GameplayCamera camera = cameras[c];
                    bool bIndoors = camera.GetGameplayCameraIndoorOutdoor().IsIndoors();
                    // Indoor cameras are left out of the average.
                    if (bIndoors)
                    {
                        continue;
                    }
                    distanceToGround += camera.GetLocalDistanceFromWorld();
                    cameraCount++;
                }
                // Averages over the outdoor cameras, so two cameras at 10 and 30 give 20; with
                // none outdoors the value sent stays 0.
                if (cameraCount > 0)
                {
                    distanceToGround /= cameraCount;
                }
                soundInstance.setParameterByID(soundInstance_DistanceToGround, distanceToGround, false);
            }
        }

        private void OnDestroy()
        {
            if (soundInstance.isValid())
            {
                soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                soundInstance.release();
            }
        }
    }
