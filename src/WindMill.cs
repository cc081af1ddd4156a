/*
 * Spins a windmill blade, switching between a physics rigidbody blade and a plain transform copy
 * depending on whether the windmill's world chunk is loaded. While the chunk is loaded, transform
 * sync is on and the server turns the rigidbody in FixedUpdate. While it is unloaded, sync is off
 * and a coroutine spins the non-physics copy locally every frame. Each switch copies the current
 * rotation across so the blade keeps its angle.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

// This designed to be lightweight
[RequireComponent(typeof(HawkTransformSync))]
public class WindMill : StaticObject
{
    [SerializeField]
    private Rigidbody bladeRigidbody;
    [SerializeField]
    private Transform bladeNonPhysics;
    /// <summary>
    /// Degrees per second, since it feeds Quaternion.AngleAxis.
    /// </summary>
    [SerializeField]
    private float speed = 20;

    private Vector2Int chunkPosition;
    private HawkTransformSync transformSync;
    private bool bUsePhysics = false;
    private Coroutine updateCoroutine;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        transformSync = GetComponent<HawkTransformSync>();

        // Setup Chunk
        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);
        // Without a WorldManager no callback is registered, and neither blade mode is set up.
        if (UnitySingleton<WorldManager>.Instance)
        {
            UnitySingleton<WorldManager>.Instance.AddOnChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            UnitySingleton<WorldManager>.Instance.AddOnChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);
            // Calling the matching handler once sets the initial mode straight away instead of
            // waiting for a chunk event.
            if (UnitySingleton<WorldManager>.Instance.IsChunkLoaded(chunkPosition))
            {
                OnChunkLoaded(chunkPosition);
            }
            else
            {
                OnChunkUnloaded(chunkPosition);
            }
        }
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<WorldManager>.InstanceExists)
        {
            UnitySingleton<WorldManager>.Instance.RemoveOnChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            UnitySingleton<WorldManager>.Instance.RemoveOnChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);
        }
    }
    private void FixedUpdate()
    {
        if (!bUsePhysics || networkObject == null)
        {return;}

        if (bladeRigidbody)
        {
            // Only the server drives the physics blade.
            bool bServer = networkObject.IsServer();
            if (bServer)
            {
                Quaternion rotation = bladeRigidbody.rotation;
                // Turns about the blade's local z axis; e.g. speed 20 with a 0.02 s fixed step
                // turns it 0.4 degrees per step.
                rotation *= Quaternion.AngleAxis(Time.fixedDeltaTime * speed, Vector3.forward);

                bladeRigidbody.MoveRotation(rotation);
            }
        }
    }
    private IEnumerator UpdateCoroutine()
    {
        while (true)
        {
            // Yielding first means the first turn happens on the frame after the coroutine starts.
            yield return null;

            if (bladeNonPhysics)
            {
                Quaternion rotation = bladeNonPhysics.rotation;
                rotation *= Quaternion.AngleAxis(Time.deltaTime * speed, Vector3.forward);

                bladeNonPhysics.rotation = rotation;
            }
        }
    }
    private void OnChunkLoaded(Vector2Int chunk)
    {
        // Callbacks for other chunks are ignored.
        if (chunkPosition == chunk)
        {
            if (transformSync)
            {
                transformSync.SetSyncEnabled(true);
            }
            bUsePhysics = true;

            if (bladeRigidbody && bladeNonPhysics)
            {
                bladeRigidbody.transform.rotation = bladeNonPhysics.transform.rotation;

                bladeRigidbody.gameObject.SetActive(true);
                bladeNonPhysics.gameObject.SetActive(false);
            }

            // The handle is cleared so OnChunkUnloaded can start a fresh coroutine.
            if (updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }
        }
    }
    private void OnChunkUnloaded(Vector2Int chunk)
    {
        if (chunkPosition == chunk)
        {
            if (transformSync)
            {
                transformSync.SetSyncEnabled(false);
            }
            bUsePhysics = false;

            if (bladeRigidbody && bladeNonPhysics)
            {
                bladeNonPhysics.transform.rotation = bladeRigidbody.transform.rotation;

                bladeRigidbody.gameObject.SetActive(false);
                bladeNonPhysics.gameObject.SetActive(true);
            }

            // The null check stops repeated unload events from starting a second spinning
            // coroutine.
            if (updateCoroutine == null)
            {
                updateCoroutine = StartCoroutine(UpdateCoroutine());
            }
        }
    }
}
