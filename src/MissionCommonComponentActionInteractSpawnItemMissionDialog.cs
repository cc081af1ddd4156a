/*
 * Runs a mission dialog that can spawn networked items and lets only one player play it at a time
 * across the session. An interaction asks the server to enter. The server checks that the sender
 * owns that player, that nobody is playing and that interaction is unlocked. It then records the
 * player, locks interaction for every peer and tells the owner to start the dialog locally. The
 * owning client plays the camera, animation, dialog and spawn steps, and ClientSpawnItem forwards
 * spawn requests to the server. Finally the client asks to exit, and the server unlocks
 * interaction twenty seconds later.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

#pragma warning disable 109
public class MissionCommonComponentActionInteractSpawnItemMissionDialog : ActionInteract, IHawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC ids filled in by RegisterRPCs; every SendRPC below relies on them being registered
    /// first.
    /// </summary>
    private byte RPC_SERVER_SPAWN_OBJECT;
    private byte RPC_CLIENT_SET_INTERACTABLE;
    private byte RPC_SERVER_REQUEST_ENTER;
    private byte RPC_SERVER_REQUEST_EXIT;
    private byte RPC_CLIENT_SUCCESS_ENTER;
    private byte RPC_CLIENT_PLAY_ANIMATION_COMPONENT;
    private byte RPC_CLIENT_SUCCESS_EXIT;

    [SerializeField] private MissionDialogScriptableObject missionDialog;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private MissionCommonComponentRequirement[] requirements;
    [SerializeField] private MissionCommonComponentAnimation componentAnimation;
    [SerializeField] private bool bPlayComponentAnimationForAll;
    [SerializeField] private MissionCommonComponentMissionSpawnItemDialogLineData[] lines;
    [SerializeField] private MissionCommonComponentMissionSpawnItem[] spawnItems;
    [SerializeField] private ClothingScriptableObject requiredClothesData;
    [SerializeField] [Tooltip("The lower the number the higher the priority")] private int priority;

    private HawkNetworkObject networkObject;
    /// <summary>
    /// Server-side record of the player running the dialog; only ServerRequestEnter sets it, so on
    /// other peers it stays null.
    /// </summary>
    private PlayerController currentlyPlaying;

    /// <summary>
    /// Starts true. The server changes it through ServerSetInteractable and clients mirror it via
    /// ClientSetInteractable; IsAvaliableToEnter reads it.
    /// </summary>
    private bool bIsAllowedToInteract_ServerHandled = true;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_SPAWN_OBJECT = networkObject.RegisterRPC(ServerSpawnObject);
        RPC_CLIENT_SET_INTERACTABLE = networkObject.RegisterRPC(ClientSetInteractable);
        RPC_SERVER_REQUEST_ENTER = networkObject.RegisterRPC(ServerRequestEnter);
        RPC_SERVER_REQUEST_EXIT = networkObject.RegisterRPC(ServerRequestExit);
        RPC_CLIENT_SUCCESS_ENTER = networkObject.RegisterRPC(ClientSuccessEnter);
        RPC_CLIENT_SUCCESS_EXIT = networkObject.RegisterRPC(ClientSuccessExit);
        RPC_CLIENT_PLAY_ANIMATION_COMPONENT = networkObject.RegisterRPC(ClientPlayAnimationComponent);
    }
    
    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    protected override void OnInteract(PlayerController playerController)
    {
        // Sends the player's network ID so the server can look up the controller and verify its
        // owner.
        networkObject.SendRPC(RPC_SERVER_REQUEST_ENTER, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }

    private IEnumerator PlayDialog(PlayerController controller, MissionDialogScriptableObject dialog)
    {
        List<PlayerController> controllers = new List<PlayerController>() { controller };
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);
        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(controllers, true);
        }

        if (componentAnimation)
        {
            componentAnimation.PlayState();
            // The animation finishes before the dialog starts, whereas the local dialog component
            // plays them together.
            yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
        }

        if (dialog)
        {
            yield return dialog.PlayDialogLocally(controllers, OnMissionDialogPlayedIndex);
        }

        // Items spawn only after the dialog completes, and each Spawn call receives this
        // component.
        if (spawnItems != null)
        {
            for (int i = 0; i < spawnItems.Length; i++)
            {
                spawnItems[i].Spawn(this);
            }
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
        // The server keeps the lock until this exit request arrives or the player's controller is
        // destroyed.
        networkObject.SendRPC(RPC_SERVER_REQUEST_EXIT, RPCRecievers.Server, controller.networkObject.GetNetworkID());
    }

    private IEnumerator OnMissionDialogPlayedIndex(int dialogIndex, List<PlayerController> controllers)
    {
        if (lines != null)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].GetDialogIndex() == dialogIndex)
                {
                    yield return lines[i].PlayLine(controllers, this);
                }
            }
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController) || !bIsAllowedToInteract_ServerHandled)
        {
            return false;
        }
        
        // networkObject stays null until NetworkStart runs, and before then no enter request could
        // be sent.
        if (networkObject == null)
        {
            return false;
        }

        // Only this player's clothing is checked, wrapped in a one-element array.
        if (!ClothingManager.IsAtleastOneIsWearing(requiredClothesData, new PlayerController[] { playerController }))
        {
            return false;
        }
        
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (requirements[i] && !requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }
        
        return true;
    }

    public void ClientSpawnItem(AssetReference assetReference, Transform spawnTransform)
    {
        if (networkObject != null)
        {
            // The argument order (GUID string, position, rotation) must match the reads in
            // ServerSpawnObject.
            networkObject.SendRPC(RPC_SERVER_SPAWN_OBJECT, RPCRecievers.Server,
                assetReference.AssetGUID, spawnTransform.position, spawnTransform.rotation);
        }
    }

    private void OnCurrentlyPlayingControllerDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        currentlyPlaying = null;
        // Destruction unlocks interaction immediately, without the twenty-second delay used on a
        // normal exit.
        ServerSetInteractable(true);
    }

    private void ClientPlayAnimationComponent(HawkNetReader reader, HawkRPCInfo info)
    {
        // Skips when the tracked player is local on this peer, because that player's PlayDialog
        // plays the animation itself.
        if (currentlyPlaying && currentlyPlaying.IsLocal())
        {
            return;
        }
        
        if (componentAnimation)
        {
            componentAnimation.PlayState();
        }
    }

    private void ClientSetInteractable(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server sets its own flag directly in ServerSetInteractable, so it ignores its copy
        // of the broadcast.
        if (networkObject.IsServer())
        {
            return;
        }
        
        SetInteractable_Internal(reader.ReadBoolean());
    }

    private void ServerSpawnObject(HawkNetReader reader, HawkRPCInfo info)
    {
        // Spawns only for the owner of the player currently in the dialog; requests from anyone
        // else, or while nobody is playing, are dropped. An unparseable GUID drops the request
        // before the position and rotation are read.
        if (currentlyPlaying && currentlyPlaying.networkObject.GetOwner() == info.sender)
        {
            if (System.Guid.TryParse(reader.ReadString(), out System.Guid result))
            {
                // The GUID is mapped back to an asset reference known to the network manager.
                AssetReference assetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(result);

                Vector3 position = reader.ReadVector3();
                Quaternion rotation = reader.ReadQuaternion();
                
                NetworkPrefab.SpawnNetworkPrefab(assetReference, null, position, rotation);
            }
        }
    }
    
    private void ClientSuccessEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Only the owner's local controller starts the dialog; the success RPC is addressed to
        // that owner.
        if (playerController && playerController.IsLocal())
        {
            StartCoroutine(PlayDialog(playerController, missionDialog));
        }
    }

    private void ClientSuccessExit(HawkNetReader reader, HawkRPCInfo info)
    {
    }

    private void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // Accepts only when the sender owns the named controller, nobody is playing and
        // interaction is unlocked. Otherwise the request is ignored and no reply is sent.
        if (playerController && playerController.networkObject.GetOwner() == info.sender && !currentlyPlaying && bIsAllowedToInteract_ServerHandled)
        {
            currentlyPlaying = playerController;

            if (currentlyPlaying)
            {
                // The destroy callback frees the lock if the player disappears mid-dialog; it is
                // removed again on a normal exit.
                currentlyPlaying.onDestroy.AddCallback(OnCurrentlyPlayingControllerDestroyed);
                networkObject.SendRPC(RPC_CLIENT_SUCCESS_ENTER, currentlyPlaying.networkObject.GetOwner(), currentlyPlaying.networkObject.GetNetworkID());

                if (bPlayComponentAnimationForAll)
                {
                    StartCoroutine(DelayPlayComponentAnimationForAll());
                }
            }

            // Locks interaction for every peer, so IsAvaliableToEnter returns false everywhere
            // until it is unlocked.
            ServerSetInteractable(false);
        }
    }

    private void ServerRequestExit(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController =
            UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        
        // Only the controller currently playing can exit, and a mismatched ID changes nothing. If
        // the lookup and currentlyPlaying are both null, this branch still runs and schedules the
        // unlock.
        if (playerController == currentlyPlaying)
        {
            if (currentlyPlaying)
            {
                currentlyPlaying.onDestroy.RemoveCallback(OnCurrentlyPlayingControllerDestroyed);
                networkObject.SendRPC(RPC_CLIENT_SUCCESS_EXIT, currentlyPlaying.networkObject.GetOwner(), currentlyPlaying.networkObject.GetNetworkID());
            }
            
            currentlyPlaying = null;

            // Unity cannot start a coroutine on an inactive object, so the delayed unlock is
            // skipped while the object is inactive.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(DelaySetInteractable());
            }
        }
    }

    private IEnumerator DelayPlayComponentAnimationForAll()
    {
        if (cameraFocus)
        {
            // Waits out the camera focus so that the animation starts on other peers around when
            // the playing client reaches it after its own camera move.
            yield return new WaitForSeconds(cameraFocus.GetDuration());
        }

        // When one player plays the dialog it'll update for all
        networkObject.SendRPC(RPC_CLIENT_PLAY_ANIMATION_COMPONENT, RPCRecievers.All);
    }

    private IEnumerator DelaySetInteractable()
    {
        // Example: an exit at time t makes the component enterable again at t plus 20 seconds.
        yield return new WaitForSeconds(20);
        ServerSetInteractable(true);
    }

    private void ServerSetInteractable(bool bInteractable)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        // Broadcasts only on a real change, so repeated calls with the same value send nothing.
        if (bIsAllowedToInteract_ServerHandled != bInteractable)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_INTERACTABLE, true, RPCRecievers.All, bInteractable);
            SetInteractable_Internal(bInteractable);
        }
    }

    private void SetInteractable_Internal(bool bInteractable)
    {
        bIsAllowedToInteract_ServerHandled = bInteractable;
    }

    public override int GetOrderID()
    {
        return priority;
    }
}
