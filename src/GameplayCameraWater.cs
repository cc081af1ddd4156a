using System;
using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

using Modding;

/// <summary>
/// GameplayCameraWater:
/// Handle using different screen effects based on if the camera is inside water
/// </summary>
[DisallowMultipleComponent]
public class GameplayCameraWater : MonoBehaviour
{
    const float SphereCastRadius = 1f;
    const float WaterOffset = 0.05f;

    [SerializeField, FMODUnity.EventRef] string underwaterSinglePlayerSound = "event:/Ambience/Amb_2D_Underwater";
    [SerializeField, FMODUnity.EventRef] string underwaterSplitScreenSound = "event:/Ambience/Amb_2D_Underwater_Splitscreen";

    string underwaterSound;
    int waterCollideMask;

    Collider[] overlaps = new Collider[5];
    GameplayCamera gameplayCamera;
    WaterDataScriptableObject currentWaterData = null;
    FMOD.Studio.EventInstance underwaterEvent;

    void Awake()
    {
        waterCollideMask = LayerMask.GetMask("Water");
        gameplayCamera = GetComponent<GameplayCamera>();
        CheckSplitscreen();
    }

    void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraAssigned.AddCallback(OnCameraAssigned);
            GameplayCameraManager.Instance.onCameraUnassigned.AddCallback(OnCameraUnassigned);
        }
    }

    void OnDisable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
            GameplayCameraManager.Instance.onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
        }
    }

    void Update()
    {
        if (!gameplayCamera)
        {
            return;
        }

        int numHits = Physics.OverlapSphereNonAlloc(transform.position, SphereCastRadius, overlaps, waterCollideMask, QueryTriggerInteraction.Collide);

        WaterDataScriptableObject newWaterData = null;
        if (gameplayCamera.IsTargeting())
        {
            for (int i = 0; i < numHits; ++i)
            {
                if (overlaps[i].GetComponentElseParent<WaterMask>())
                {
                    newWaterData = null;
                    break;
                }

                Water water = overlaps[i].GetComponentElseParent<Water>();
                if (water)
                {
                    Transform checkTransform = overlaps[i].transform;
                    if (water && water.GetWaterAnchorTransform())
                    {
                        checkTransform = water.GetWaterAnchorTransform();
                    }
                    if (checkTransform)
                    {
                        float heightDiff = checkTransform.position.y - transform.position.y;
                        if (heightDiff + WaterOffset >= 0f)
                        {
                            newWaterData = water.GetWaterDataScriptableObject();
                        }
                    }
                    else
                    {
                        Debug.LogError("Something went wrong", water.gameObject);
                    }
                }
            }
        }
        SetWaterData(newWaterData);
    }

    void OnDestroy()
    {
        if (underwaterEvent.isValid())
        {
            underwaterEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            underwaterEvent.release();
            underwaterEvent.clearHandle();
        }
    }

    void CheckSplitscreen()
    {
        if (GameplayCameraManager.Instance.Count() > 1)
        {
            underwaterSound = underwaterSplitScreenSound;
        }
        else
        {
            underwaterSound = underwaterSinglePlayerSound;
        }
    }

    void OnCameraAssigned(GameplayCamera gameplayCamera)
    {
        CheckSplitscreen();
    }

    void OnCameraUnassigned(GameplayCamera gameplayCamera)
    {
        CheckSplitscreen();
    }

    void SetWaterData(WaterDataScriptableObject newWaterData)
    {
        if (currentWaterData == newWaterData || !gameplayCamera)
        {
            return;
        }
        currentWaterData = newWaterData;

        var studioListener = gameplayCamera.GetStudioListener();
        if (studioListener)
        {
            if (newWaterData != null)
            {
                if (!underwaterEvent.isValid())
                {
                    underwaterEvent = FMODUnity.RuntimeManager.CreateInstance(underwaterSound);
                    // This assumes listener masks are consistent
                    underwaterEvent.setListenerMask((uint)(1 << studioListener.ListenerNumber));
                    underwaterEvent.start();
                }
            }
            else if (underwaterEvent.isValid())
            {
                underwaterEvent.triggerCue();
                underwaterEvent.release();
                underwaterEvent.clearHandle();
            }
        }
    }

    public PostProcessingProfileData GetWaterPostProcessing()
    {
        if (!currentWaterData)
        {
            return null;
        }

        return currentWaterData.GetPostProcessingData();
    }
}
