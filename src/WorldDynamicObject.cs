using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent, ExecuteInEditMode]
public class WorldDynamicObject : HawkNetworkSubBehaviour, IGrabInteract
{
    /// <summary>
    /// Handlers may veto destruction; any handler returning false keeps the object alive.
    /// </summary>
    public delegate void OnReplacementCallback(HawkNetworkObject replacementObject);
    public delegate void OnChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition);
    public delegate bool OnPreDestory(HawkNetworkBehaviour networkBehaviour); //Return false to stop destoying | Return true to permit destorying

    private byte RPC_CLIENT_REPLACE_OBJECT = default;

    [Tooltip("Basically allows the object to be in a chunk but not in the chunk scene / this will still destroy if the chunk is unloaded")]
    [SerializeField]
    private bool bMoveSceneOnChunkChanged = true;

    [Tooltip("Basically turns the chunk system off so it doesn't belong in a scene chunk and if the chunk is unloaded then it will still stay")]
    [SerializeField]
    private bool bAllowedSceneChanged = true;

    [SerializeField]
    private Transform overrideTransform = default;

    private bool bOrignalObject = true;

    public OnReplacementCallback onReplacement = default;
    public OnChangedChunkPosition onChangedChunkPosition = default;
    public OnPreDestory onPreDestory = default;

    /// <summary>
    /// Hides Component.transform; points at overrideTransform when set, and is only assigned in
    /// NetworkStart, so chunk tracking does nothing before then.
    /// </summary>
    private new Transform transform = default;
    private Vector2Int currentChunkPosition = default;
    private bool bReplaced = default;
    private bool bServerDestroy = default;
    private float destroyTime = default;
    private bool bChangedChunkAtleastOnce = default;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REPLACE_OBJECT = networkObject.RegisterRPC(ClientReplaceObject);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        UnitySingleton<WorldDynamicObjectManager>.Instance.Assign(this);
        // Starts the one-second throttle for the unloaded-chunk check from the network start time.
        destroyTime = Time.time;

        if (overrideTransform) { transform = overrideTransform; }
        else { transform = gameObject.transform; }

        // Scene-placed objects only record their chunk here; other objects run the full check, and
        // the replacement check only for originals.
        if (networkObject.IsSceneNetworkObject())
        {
            //If this object is in the scene then update the chunk position without the scene checks, so the object can stay in the scene
            currentChunkPosition = WorldManager.WorldToChunkSpace(transform.position);
        }
        else
        {
            //This is most likely a non-scene object, so do the scene checks to replace this with a duplicate
            UpdateChunkPosition(!bOrignalObject);
        }
    }

    //Called only once per update on the manager
    public void ManagerUpdate()
    {
        UpdateChunkPosition();

        if (UnitySingleton<WorldManager>.InstanceExists)
        {
            if (bServerDestroy && networkObject != null && networkObject.IsServer())
            {
                OnPreDestroy();
            }
        }
    }

    /// <summary>
    /// bReplaceMoveSceneCheck enables scene moves and replacement; bBypassChunkCheck reruns the
    /// change handling even when the chunk is unchanged, as after a pending chunk finishes loading.
    /// </summary>
    private void UpdateChunkPosition(bool bReplaceMoveSceneCheck = true, bool bBypassChunkCheck = false)
    {
        // Compared by reference to skip Unity's destroyed-object equality; null means NetworkStart
        // has not run yet.
        if (!ReferenceEquals(transform, null))
        {
            Vector2Int chunkSpace = WorldManager.WorldToChunkSpace(transform.position);
            if (!(currentChunkPosition == chunkSpace) || bBypassChunkCheck)
            {
                onChangedChunkPosition?.Invoke(this, currentChunkPosition, chunkSpace);
                currentChunkPosition = chunkSpace;

                //Mark Chunk changed at least once, to make sure that a world-dynamic object has originally set a chunk position
                bChangedChunkAtleastOnce = true;

                //Don't continue checking if the network object is invalid because this object might of been destroyed
                //This doesn't automatically mean the game is offline either
                if (networkObject == null) { return; }

                if (networkObject.IsServer())
                {
                    //Don't continue checking if the network object is a player, or a static object since its static
                    //as those are exclusions from being async replaced with other objects
                    if (networkObject.GetNetworkBehaviour() is PlayerCharacter || networkObject.GetNetworkBehaviour() is StaticObject)
                    {
                        return;
                    }

                    if (UnitySingleton<WorldManager>.InstanceExists)
                    {
                        //Replace the object with another object, if for some reason its not in the correct scene
                        //This could happen if a the object was moving but not with the player and were too far away where the previous chunk is unloaded
                        //This will recreate the scene at the object's location and try making this object into the new scene, it doesn't move the object though
                        //the object is supposed to go to it, not the way arround
                        if (bReplaceMoveSceneCheck && bMoveSceneOnChunkChanged)
                        {
                            bool chunkExists = UnitySingleton<WorldManager>.Instance.IsChunkLoaded(currentChunkPosition);

                            // Unparents first because SceneManager.MoveGameObjectToScene works on
                            // root objects only.
                            gameObject.transform.parent = null; //Remove parent when DONTDESTROYONLAOD is called
                            Scene chunkScene = UnitySingleton<WorldManager>.Instance.GetSceneByChunk(currentChunkPosition);
                            // Loaded chunk: replacements move into the chunk's scene, originals
                            // get replaced. Unloaded chunk: the object is destroyed. Loaded but no
                            // valid scene yet: wait for the scene's load event.
                            if (chunkScene.IsValid() && chunkExists)
                            {
                                if (!bOrignalObject && bAllowedSceneChanged)
                                {
                                    //Move this gameobject to the active scene, so we are in the correct scene
                                    SceneManager.MoveGameObjectToScene(gameObject, chunkScene);
                                }

                                OnReplacementCheck(); //Attempt to replace the object with another world-dynamic object, which is actually in the scene
                            }
                            else if (!chunkExists)
                            {
                                //Mark this server object to destroy as soon as possible
                                bServerDestroy = true;

                                //Make this object destroy as soon as possible
                                if (networkObject != null && networkObject.IsServer()) { OnPreDestroy(); }
                            }
                            else
                            {
                                //Setup a listener because the scene could still be loading
                                //Remove the listener just incase to not allow the method binded spawning multiplt objects
                                UnitySingleton<WorldManager>.Instance.onSceneChunkLoaded -= WaitForSceneChunkLoad;
                                // Removing before adding keeps a single subscription, so repeated
                                // chunk changes cannot trigger several replacements when the scene
                                // loads.
                                UnitySingleton<WorldManager>.Instance.onSceneChunkLoaded += WaitForSceneChunkLoad;
                            }
                        }
                    }
                }
            }

            //This Safety Check Aims To Clean Up Objects, that don't belong to any scene at all
            if (bAllowedSceneChanged && bChangedChunkAtleastOnce)
            {
                if (networkObject == null) { return; }
                if (!networkObject.IsServer()) { return; }

                //Check every so often if the chunk is or isn't active since the game might be emitting a ChunkUnloaded event because it's out of range
                //Create a delay, to slow down potentially a hundred events emitting constantly in one frame
                if (Time.time - destroyTime >= 1.0f)
                {
                    destroyTime = Time.time;

                    //If the chunk isn't unloaded then destroy the world-dynamic-object because it's no longer being used throughout the game
                    if (UnitySingleton<WorldManager>.InstanceExists && !UnitySingleton<WorldManager>.Instance.IsChunkLoaded(currentChunkPosition))
                    {
                        OnPreDestroy();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server only. With no handlers the object is destroyed at once. Otherwise every handler runs,
    /// and one veto keeps it and clears the pending destroy flag so later checks can try again.
    /// </summary>
    private void OnPreDestroy()
    {
        //Destroy the world object straight away if the action isn't binded
        if (onPreDestory == null) { networkObject.Destroy(); }
        else
        {
            //Invoke the world destroy event locally, and check if any of them have returned false
            // If a single return value is false then don't destory the object
            bool bStopDestroy = false;
            // Calls each handler on its own; invoking a multicast delegate directly would return
            // only the last result.
            foreach (OnPreDestory action in onPreDestory.GetInvocationList())
            {
                bStopDestroy |= !action(networkObject.GetNetworkBehaviour());
            }

            //Destory the the network object if no one has returned false, to stop destorying this object
            if (!bStopDestroy) { networkObject.Destroy(); }
            else
            {
                bServerDestroy = false;
            }
        }
    }

    /// <summary>
    /// Waits for the exact chunk this object sits in; other chunk loads are ignored.
    /// </summary>
    private void WaitForSceneChunkLoad(Vector2Int chunk)
    {
        if (chunk == currentChunkPosition)
        {
            UnitySingleton<WorldManager>.Instance.onSceneChunkLoaded -= WaitForSceneChunkLoad;
            UpdateChunkPosition(true, true);
        }
    }

    public void ForceReplacement()
    {
        OnReplacementCheck();
    }

    private void OnReplacementCheck()
    {
        //Allow Replacing For Orignal Objects That Has Moved To Another Scene,
        //This allows orignal objects placed in the editor to be unpacked since they belong in a chunk scene
        //But we want to pack them arround the network object, so we don't have load the scene issue
        if (!HawkNetworkManager.DefaultInstance.IsServer()) { return; }

        // Only an original object is replaced, and only once, since bReplaced is set before the
        // duplicate exists.
        if (bOrignalObject && !bReplaced && bMoveSceneOnChunkChanged)
        {
            RespawnObject_Internal();
        }
    }

    /// <summary>
    /// Server only. Duplicates this object at its current pose, marks the copy as a replacement,
    /// notifies clients, and destroys the original five seconds later.
    /// </summary>
    public void RespawnObject_Internal(Action<HawkNetworkBehaviour> onRespawned = null)
    {
        //Only allow replacement if we are the server
        if (!HawkNetworkManager.DefaultInstance.IsServer()) { return; }

        if (networkObject != null && networkObject.GetNetworkBehaviour())
        {
            bReplaced = true;
            NetworkPrefab.DuplicateNetworkPrefab(networkObject.GetNetworkBehaviour(), (replacementObject) =>
            {
                if (replacementObject != null)
                {
                    onRespawned?.Invoke(replacementObject);

                    //Make sure to update the chunk position before we tell the clients to mark this object as a replacement
                    //This make sure the object is not going to be duplicated but have replaced the object before disabling
                    WorldDynamicObject worldDynamicObject = replacementObject.GetComponent<WorldDynamicObject>();
                    // Marked before its chunk update so the copy counts as non-original, can move
                    // into the chunk scene, and is not replaced again.
                    worldDynamicObject.MarkReplacement();
                    worldDynamicObject.UpdateChunkPosition();
                    HawkNetworkObject newObject = worldDynamicObject.networkObject; //New object is the replacement object, make sure to pass the new one so we can update values accordingly

                    //Call the local call back
                    OnReplacement(newObject);

                    //Destroy the original dynamic object after a delay, since it has been replaced
                    networkObject.Destroy(5.0f);
                }
                else
                {
                    Debug.LogError("Failed to replace GameObject " + gameObject.name, gameObject);
                }
            }, gameObject.transform.position, gameObject.transform.rotation);
        }
        else
        {
            Debug.LogError("NetworkObject for " + gameObject.name + " is null. Please ensure InitNetworkObject is called");
        }
    }

    /// <summary>
    /// Runs on the server and, through the buffered RPC, on every client and late joiner, copying
    /// the pose and rigidbody motion onto the replacement before hiding the original.
    /// </summary>
    public void OnReplacement(HawkNetworkObject replacementNetworkObject)
    {
        if (replacementNetworkObject.IsServer())
        {
            // Buffered so clients joining later also hide the original and bind to the
            // replacement.
            networkObject.SendRPC(RPC_CLIENT_REPLACE_OBJECT, RPCRecievers.AllBufferedCache, replacementNetworkObject.GetNetworkID());
        }

        HawkNetworkBehaviour replacementBehaviour = replacementNetworkObject.GetNetworkBehaviour();
        if (!replacementBehaviour) { return; }

        //Copy values from the original Dynamic Object, to the replacement one
        if (this != null && gameObject)
        {
            replacementBehaviour.gameObject.transform.localScale = gameObject.transform.localScale;
            replacementBehaviour.gameObject.transform.position = gameObject.transform.position;
            replacementBehaviour.gameObject.transform.rotation = gameObject.transform.rotation;

            //Cache the rigidbodies in both orignal object & replacement object, make sure the amount of rigidbodies are the same
            Rigidbody[] orignalRigidbodies = gameObject.GetComponentsInChildren<Rigidbody>();
            Rigidbody[] replacementRigidbodies = replacementBehaviour.GetComponentsInChildren<Rigidbody>();
            // Rigidbodies are paired by child order; a different count means the hierarchies
            // differ, so no physics state is copied.
            if (orignalRigidbodies.Length != replacementRigidbodies.Length)
            {
                Debug.LogWarning("Something went wrong with Replacing Objects " + (typeof(WorldDynamicObject))?.ToString(), gameObject);
            }
            else
            {
                for (int index = 0; index < orignalRigidbodies.Length; index++)
                {
                    Rigidbody orignalRigidbody = orignalRigidbodies[index];
                    Rigidbody replacementRigidbody = replacementRigidbodies[index];

                    if (orignalRigidbody && replacementRigidbody)
                    {
                        //Only copy this, because location / position will be set when despawning
                        replacementRigidbody.transform.position = orignalRigidbody.transform.position;
                        replacementRigidbody.transform.rotation = orignalRigidbody.transform.rotation;

                        replacementRigidbody.position = orignalRigidbody.position;
                        replacementRigidbody.rotation = orignalRigidbody.rotation;
                        replacementRigidbody.mass = orignalRigidbody.mass;
                        replacementRigidbody.velocity = orignalRigidbody.velocity;
                        replacementRigidbody.angularDrag = orignalRigidbody.angularDrag;
                        replacementRigidbody.angularVelocity = orignalRigidbody.angularVelocity;
                    }
                }
            }

            //Disable this game object because its no longer needed
            gameObject.SetActive(false);
        }
        
        onReplacement?.Invoke(replacementNetworkObject);
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        //This allows replacing objects when grabbing them, just so they don't instantly despawn when moving them
        ForceReplacement();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        
    }

    public bool IsGrabable() { return true; }

    public void MarkReplacement() { bOrignalObject = false; }
    public Transform GetWorldTransform() { return transform; }
    public Vector2Int GetCurrentChunkPosition() { return WorldManager.WorldToChunkSpace(gameObject.transform.position); }

    //For previous placed editor objects
    public void SetMoveSceneOnChunkChanged(bool bMoveSceneOnChunkChanged) { this.bMoveSceneOnChunkChanged = bMoveSceneOnChunkChanged; }
    public void SetAllowedSceneChanged(bool bAllowedSceneChanged) { this.bAllowedSceneChanged = bAllowedSceneChanged; }
    public bool IsMoveSceneOnChunkChanged() { return bMoveSceneOnChunkChanged; }
    public bool IsOrignalObject() { return bOrignalObject; }
    public bool IsReplaced() { return bReplaced; }

    private void ClientReplaceObject(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server runs OnReplacement itself, so it ignores its own broadcast (which would replace
        // the object again).
        if (networkObject.IsServer()) { return; }
        uint networkID = reader.ReadUInt32();
        // Inactive originals have already been replaced and cannot start coroutines, so they skip
        // this.
        if (gameObject.activeInHierarchy)
        {
            // The replacement may not exist on this client yet, so this waits until the network ID
            // resolves.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (networkBehaviour) =>
            {
                OnReplacement(networkBehaviour.networkObject);
            }));
        }
    }

    private void Reset()
    {
        // Editor Reset adds the components this object expects when it is first added.
        if (GetComponent<HawkTransformSync>() == null) { gameObject.AddComponent<HawkTransformSync>(); }
        if (bMoveSceneOnChunkChanged && GetComponent<ToolChunkSorter>() == null) { gameObject.AddComponent<ToolChunkSorter>(); }
    }
}
