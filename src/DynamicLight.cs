/*
 * Keeps a Light registered with the DynamicLightChunk that covers its position, so the chunk can
 * switch it on and off. Baked lights start disabled and are left to the chunk they were baked
 * into. Non-baked lights under a WorldDynamicObject start disabled, join the chunk for their
 * current position and move to a new chunk whenever that object reports a chunk change.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Light))]
public class DynamicLight : MonoBehaviour
{
    [SerializeField, HawkReadOnly]
    bool bBaked = true;
    [SerializeField, HawkReadOnly]
    DynamicLightChunk bakedChunk;
    [SerializeField]
    bool bAllowBaking = true;

    new Light light;
    bool bDestroyed;
    DynamicLightChunk currentChunk;
    WorldDynamicObject worldDynamicObject;
    bool bAwake = false;
    /// <summary>
    /// Set only for lights that follow a WorldDynamicObject; OnEnable uses it to register the light
    /// again.
    /// </summary>
    bool bChangeChunkRuntime = false;

    private void Awake()
    {
        light = GetComponent<Light>();
        bAwake = true;

        // A non-baked light with no WorldDynamicObject is neither disabled nor put in a chunk.
        if (!bBaked)
        {
            worldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
            if (worldDynamicObject)
            {
                SetLightEnabled(false);
                worldDynamicObject.onChangedChunkPosition += OnChangedChunkPosition;
                UpdateChunk();
                bChangeChunkRuntime = true;
            }
        }
        else
        {
            SetLightEnabled(false);
        }
    }
    private void OnEnable()
    {
        if (bChangeChunkRuntime)
        {
            UpdateChunk();
        }
    }

    private void OnDestroy()
    {
        bDestroyed = true;
    }

    private void OnValidate()
    {
        // In the editor, a light with no baked chunk can't stay marked as baked.
        if (!bakedChunk)
        {
            bBaked = false;
        }
    }

    private void OnChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition)
    {
        UpdateChunk();
    }

    private void UpdateChunk()
    {
        if (bDestroyed)
        {
            return;
        }

        Vector2Int pos = WorldManager.WorldToChunkSpace(transform.position, DynamicLightChunk.ChunkSize);
        if (currentChunk)
        {
            // The light leaves its old chunk before joining the new one, so UpdateChunk keeps it
            // listed in one chunk at a time.
            currentChunk.RemoveLight(this);
            currentChunk = null;
        }
        currentChunk = UnitySingleton<DynamicLightManager>.Instance.GetOrCreateChunk(pos);
        if (currentChunk)
        {
            currentChunk.AddLight(this);
        }
    }

    public void SetLightEnabled(bool bEnabled)
    {
        try
        {
            // light is assigned in Awake, so calls made before Awake are ignored.
            if (bAwake)
            {
                light.enabled = bEnabled;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.ToString(), gameObject);
        }
    }

    public bool IsDestroyed() { return bDestroyed; }

    public bool IsBakingAllowed()
    {
        return bAllowBaking && gameObject.GetComponentElseParent<WorldDynamicObject>();
    }
}
