using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

/// <summary>
/// Room of crumbling floor tiles. In AllFall mode one fall drops every tile and respawns the whole
/// room; in SingleFall mode only the fallen tile comes back after ResetTime.
/// </summary>
public class PuzzleRoomFallingFloor : StaticObject {
    
    
    public enum PuzzleRoomFallingFloorMode {
        AllFall,
        SingleFall,
    };

    private byte RPC_CLIENT_PLAY_RESPAWN_FLOOR_SOUND;

    private const float ResetTime = 6f;

    private List<PuzzleFallingFloor> fallingFloors = new List<PuzzleFallingFloor>();

    private bool bReset;
    private bool bReveal;

    [SerializeField]
    private PuzzleRoomFallingFloorMode floorMode;

    [SerializeField]
    [EventRef]
    private string respawnFloorSound_SingleFall;
    [SerializeField]
    private SoundRoomData soundRoomData;
    
    protected override void Awake() {
        base.Awake();
        // Only tiles present at Awake are subscribed here; tiles respawned later are subscribed in
        // ResetFloor.
        GetComponentsInChildren(fallingFloors);

        // Find all the cracked floor tiles for the room
        foreach (PuzzleFallingFloor fallingFloor in fallingFloors) {
            fallingFloor.onFall += OnFall;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_RESPAWN_FLOOR_SOUND = networkObject.RegisterRPC(ClientPlayRespawnFloorSound);
    }

    private void OnFall(PuzzleFallingFloor fallingFloor) {
        // Once the path is revealed, falls no longer reset anything, so the revealed tiles stay
        // down.
        if (bReveal) {
            return;
        }
        
        switch (floorMode) {
            case PuzzleRoomFallingFloorMode.AllFall:
                // Guards against the cascade below: each Fall(true) can raise onFall again, and
                // without this flag every tile would start its own room reset.
                if (bReset) {
                    return;
                }
                
                // Make all tiles fall (Start Room)
                bReset = true;

                // Let all the tiles fall
                foreach (PuzzleFallingFloor floor in fallingFloors) {
                    floor.Fall(true);
                }
                // Reset the room
                StartCoroutine(ResetRoom());

                break;
            case PuzzleRoomFallingFloorMode.SingleFall:
                // Each tile gets its own coroutine, so several tiles falling at once respawn
                // independently, each ResetTime after its own fall.
                StartCoroutine(ResetFloor(fallingFloor));
                break;
        }
    }

    private void RevealPath() {
        bReveal = true;
        // Let all the tiles fall
        foreach (PuzzleFallingFloor floor in fallingFloors) {
            // Fall(false) is used here, unlike the reset path, and bReveal is already set so no
            // reset follows.
            floor.Fall(false);
        }
    }

    // Respawn single floor at original position
    private IEnumerator ResetFloor(PuzzleFallingFloor fallingFloor) {
        // Capture scene incase this gets unloaded.
        Scene scene = gameObject.scene;
        // Position, rotation and asset id are read before the wait, while the tile still stands
        // where it should respawn.
        Vector3 position = fallingFloor.transform.position;
        Quaternion rotation = fallingFloor.transform.rotation;
        
        Guid assetid = fallingFloor.GetAssetId();
        
        yield return new WaitForSeconds(ResetTime);
        // The sound RPC goes out before the async load, so clients hear it ahead of the tile
        // reappearing.
        AssetReference assetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(assetid);
        
        // Send Sound to play before the respawn.
        if (!string.IsNullOrEmpty(respawnFloorSound_SingleFall)) {
            networkObject.SendRPC(RPC_CLIENT_PLAY_RESPAWN_FLOOR_SOUND, RPCRecievers.ClientOnly, position);
        }

        AddressablesManager.LoadAssetAsync_Fix(assetReference, (x) => {
            // Spawn the floor tile
            NetworkPrefab.DuplicateNetworkPrefab((x as GameObject).GetComponent<HawkNetworkBehaviour>(),
                networkBehaviour => {
                    // Release the loaded Network object
                    AddressablesManager.ReleaseAssetAsync_Fix(assetReference);

                    // A spawned copy is not in fallingFloors, so AllFall and RevealPath won't
                    // reach it; it only feeds OnFall.
                    if (networkBehaviour) {
                        PuzzleFallingFloor spawnedFloor = networkBehaviour.GetComponent<PuzzleFallingFloor>();
                        if (spawnedFloor) {
                            spawnedFloor.onFall += OnFall;
                        }

                        // Check if the scene is still loaded
                        if (gameObject && scene.isLoaded) {
                            // Move to the scene this was previously in.
                            SceneManager.MoveGameObjectToScene(networkBehaviour.gameObject, scene);
                        } else {
                            // The room or its scene went away during the wait, so the new tile is
                            // removed rather than left in the wrong scene.
                            networkBehaviour.networkObject.Destroy();   
                        }
                    }
                }, position, rotation);
        });
    }

    // Spawn a new room and remove the previous room for respawning the entier room to starting position.
    private IEnumerator ResetRoom() {
        // Capture scene incase this gets unloaded.
        Scene scene = gameObject.scene;
        
        // The old room is destroyed before its copy is spawned from this; the copy takes
        // transform.position and transform.rotation, which are read after Destroy.
        yield return new WaitForSeconds(ResetTime);
        
        // Once all tiles are from the room, respawn the room.
        if (networkObject != null) {
            // Remove this room
            networkObject.Destroy();
        }
        
        // Spawn another room at starting position.
        NetworkPrefab.DuplicateNetworkPrefab(this, networkBehaviour => {
            if (networkBehaviour) {
                // Check if the scene is still loaded
                if (scene.isLoaded) {
                    // Move to the scene this was previously in.
                    SceneManager.MoveGameObjectToScene(networkBehaviour.gameObject, scene);
                } else {
                    // The scene unloaded during the wait, so the new room is not kept.
                    networkBehaviour.networkObject.Destroy();   
                }
            }
        }, transform.position, transform.rotation);
    }

    /// <summary>
    /// Any collider under a PlayerCharacter triggers the reveal; repeat entries just call
    /// Fall(false) again.
    /// </summary>
    public void OnRevealTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider) {
        if (collider.GetComponentInParent<PlayerCharacter>()) {
            // Disable to top floor of the room.
            RevealPath();
        }
    }
    
    /// <summary>
    /// Only the position travels; the sound event comes from this client's own serialized field.
    /// </summary>
    private void ClientPlayRespawnFloorSound(HawkNetReader reader, HawkRPCInfo info) {
        if (!string.IsNullOrEmpty(respawnFloorSound_SingleFall)) {
            var location = reader.ReadVector3();
            WobblySoundRoomManager.PlayOneShot(soundRoomData, respawnFloorSound_SingleFall, location);
        }
    }
}
