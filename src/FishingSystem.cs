/*
 * Tracks pending fish bites for any number of callers and maps world positions to fish areas
 * through a baked top-down texture. StartAwaitCatchable samples the area at the cast point, queues
 * a timer record keyed by the caller's handle and starts one shared coroutine if none runs;
 * StopAwaitCatchable removes that handle's records and stops the coroutine when none remain. Each
 * frame the coroutine moves every record between waiting for a bite and waiting for a miss, firing
 * the caller's callbacks. Area lookup projects a point through a stored view-projection matrix to
 * a texture pixel whose colour encodes an area ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityQuaternion = UnityEngine.Quaternion;
using UnityVector2 = UnityEngine.Vector2;
using UnityVector3 = UnityEngine.Vector3;
using UnityVector4 = UnityEngine.Vector4;
using UnityMatrix4x4 = UnityEngine.Matrix4x4;

[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, true)]
public class FishingSystem : UnitySingleton<FishingSystem>
{
    // Seconds a found fish stays catchable before onMissed fires.
    private const float FishMissTime = 3.0f;
    
    // The texture and matrix are hidden serialized fields, so they keep values set outside play
    // and are only read at runtime.
    [SerializeField, HideInInspector] private Texture2D bakedTexture;
    [SerializeField, HideInInspector] private UnityMatrix4x4 vpMatrix;
    [SerializeField, HideInInspector] private float nearClipPlaneBaked;
    [SerializeField, HideInInspector] private float farClipPlaneBaked;
    [SerializeField] private int textureSize = 1024;
    [SerializeField] private float orthoSize = 1000.0f;
    [SerializeField] private float height = 1000.0f;
    [SerializeField] private float distance = 2000.0f;
    [SerializeField] private FishAreaScriptableObject defaultFishArea;
    [SerializeField] private FishAreaScriptableObject[] fishAreas;

    // Shared by every caller; records are told apart only by their handle.
    private List<FishingAwaitingCatchable> awaitingCatchables = new List<FishingAwaitingCatchable>();
    private Coroutine awaitingCatchableCoroutine;

    protected override void Awake()
    { 
        base.Awake();

        // NOTE: This is to make sure the default area is in the array so it gets synced by serialization.
        if (Application.isPlaying && defaultFishArea && fishAreas != null && Array.IndexOf(fishAreas, defaultFishArea) == -1)
        {
            Array.Resize(ref fishAreas, fishAreas.Length + 1);
            fishAreas[fishAreas.Length - 1] = defaultFishArea;
        }
    }

    // The record is queued even when no area is found, so the caller still has to call
    // StopAwaitCatchable with the same handle to remove it.
    public void StartAwaitCatchable(object handle, UnityVector3 point, FishingAwaitingCatchable.OnFishCatchable onCatchable, System.Action onMissed)
    {
        FishAreaScriptableObject fishArea = SampleArea(point, out UnityVector3 sampledPoint);
        FishingAwaitingCatchable catchable = new FishingAwaitingCatchable(handle, fishArea, onCatchable, onMissed);
        awaitingCatchables.Add(catchable);

        if (awaitingCatchableCoroutine == null)
        {
            awaitingCatchableCoroutine = StartCoroutine(UpdateAwaitCatchables());
        }
        
        // With no area the miss is reported at once; the queued record never rolls a fish.
        if (!fishArea && onMissed != null)
        {
            onMissed.Invoke();
        }
    }

    // Handles compare by reference, so every record added with this handle object is removed.
    public void StopAwaitCatchable(object handle)
    {
        awaitingCatchables.RemoveAll(x => x.handle == handle);

        if (awaitingCatchables.Count == 0)
        {
            if (awaitingCatchableCoroutine != null)
            {
                StopCoroutine(awaitingCatchableCoroutine);
                awaitingCatchableCoroutine = null;
            }
        }
    }
    
    private IEnumerator UpdateAwaitCatchables()
    {
        while (awaitingCatchables.Count != 0)
        {
            // Yields first, so a record is checked no sooner than the frame after it was added.
            yield return null;

            float currentTime = Time.time;
            for (int i = 0; i < awaitingCatchables.Count; i++)
            {
                UpdateAwaitCatchable(currentTime, awaitingCatchables[i]);
            }
        }
    }

    // Two-state timer per record. Example: a roll at t=10 restarts the wait, drawing say 7
    // seconds; if a fish is found, the miss fires at t=13 and resets lastEventTime, so the next
    // roll comes at t=20 with the same 7-second wait.
    private void UpdateAwaitCatchable(float currentTime, FishingAwaitingCatchable catchable)
    {
        if (catchable.bFoundCatchable)
        {
            if (currentTime - catchable.lastEventTime >= FishMissTime) 
            {
                catchable.lastEventTime = currentTime;
                catchable.bFoundCatchable = false;

                catchable.onMissed?.Invoke();
            }
        }
        else if (currentTime - catchable.lastEventTime >= catchable.secondsTillNextFind) 
        {
            // The timer is restarted before the roll, so an empty roll waits a new random time
            // before trying again.
            catchable.RefreshSecondsTillNextFind();
            
            // No fish is rolled if fishArea is null, as when sampling found no area.
            FishCatchableScriptableObject fishDropped = catchable.fishArea ? catchable.fishArea.GetRandomFishCatchable() : null;
            if (fishDropped != null)
            {
                catchable.onCatchable?.Invoke(catchable.fishArea, fishDropped);
                // Only a found fish enters the miss countdown; lastEventTime was set by the
                // refresh above, so the 3 seconds count from the roll.
                catchable.bFoundCatchable = true;
            }
        }
    }
    
    // Returns the area whose ID matches the baked pixel under the point, or the default area when
    // the point is off the texture or no area matches.
    public FishAreaScriptableObject SampleArea(UnityVector3 worldPosition, out UnityVector3 sampledPosition)
    {
        // Height is ignored so any point above or below the water maps to the same pixel.
        worldPosition.y = 0.0f;
        sampledPosition = worldPosition;
        
        UnityVector4 homogenousCoordinates = vpMatrix.MultiplyPoint(worldPosition);
        if (homogenousCoordinates.w == -1.0f)
        {
            return defaultFishArea;
        }
            
        // Maps clip space from -1..1 to pixels: with a 1024 texture, x = 0 gives pixel 512 and x =
        // -1 gives pixel 0.
        homogenousCoordinates.x = (homogenousCoordinates.x * 0.5f + 0.5f) * textureSize;
        homogenousCoordinates.y = (homogenousCoordinates.y * 0.5f + 0.5f) * textureSize;
        
        UnityVector2 uvCoordinates = new UnityVector2(homogenousCoordinates.x, homogenousCoordinates.y);
        Vector2Int intCoordinates = new Vector2Int((int)uvCoordinates.x, (int)uvCoordinates.y);
        intCoordinates.x = Mathf.Clamp(intCoordinates.x, 0, textureSize);
        intCoordinates.y = Mathf.Clamp(intCoordinates.y, 0, textureSize);
            
        if (intCoordinates.x >= 0 && intCoordinates.x < textureSize && intCoordinates.y >= 0 && intCoordinates.y < textureSize)
        {
            UnityEngine.Color col = bakedTexture.GetPixel(intCoordinates.x, intCoordinates.y);

            // The sampled position's height becomes distance minus height; with the field defaults
            // of 2000 and 1000 that is 1000.
            worldPosition.y = height;
            worldPosition += UnityVector3.down * distance;
            worldPosition.y = -worldPosition.y;
            sampledPosition = worldPosition;
            
            // The first area whose ID matches the pixel colour's ID wins.
            uint id = HawkMathUtils.ColorToUniqueID(col);

            for (int i = 0; i < fishAreas.Length; i++)
            {
                if (fishAreas[i].GetUniqueID() == id)
                {
                    return fishAreas[i];
                }
            }
        }

        return defaultFishArea;
    }

    // Unlike SampleArea, returns null when nothing matches instead of falling back to the default
    // area.
    public FishAreaScriptableObject GetFishAreaByUniqueID(uint uniqueid) 
    {
        if (defaultFishArea && defaultFishArea.GetUniqueID() == uniqueid) 
        {
            return defaultFishArea;
        }

        if (fishAreas != null) 
        {
            for (int i = 0; i < fishAreas.Length; i++) 
            {
                if (fishAreas[i].GetUniqueID() == uniqueid) 
                {
                    return fishAreas[i];
                }
            }
        }

        return null;
    }

    public int GetTextureSize()
    {
        return textureSize;
    }
    
    public float GetOrthoSize()
    {
        return orthoSize;
    }
    
    public float GetHeight()
    {
        return height;
    }

    public float GetDistance()
    {
        return distance;
    }
    
    public FishAreaScriptableObject[] GetAllFishingArea()
    {
        return fishAreas;
    }
}
