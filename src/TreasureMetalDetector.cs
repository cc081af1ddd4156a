/*
 * Makes a grabbable metal detector that, while held, beeps and animates more strongly as it nears
 * the closest undug treasure spot. When the detector is close, it also offers the holding local
 * player a Dig prompt. Grab and release events reach the server, which broadcasts the current
 * holder in an RPC, and every peer switches the detector on or off in ClientSetActivePlayer. While
 * the detector is on, the Detecting coroutine asks TreasureSpotManager for the nearest spot every
 * frame and feeds a single closeness value to the animator and the sound. Pressing the hinted
 * button calls TreasureSpot.Dig with the local player, and the spot's server does the checking.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TreasureMetalDetector : HawkNetworkSubBehaviour, IGrabInteract
{
    /// <summary>
    /// Distances are in world units. Closeness reaches 1 at SOUND_DIST_MAX, and the Dig hint
    /// appears nearer than that; at SOUND_DIST_MIN and beyond, closeness is 0.
    /// </summary>
    public const float SOUND_DIST_MAX = 3.5f;
    private const float SOUND_DIST_MIN = 60.0f;

    const string Dig_ActionName = "Character_Special_01";

    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/TreasureJob/Objects_MetalDetector_Beep";
    [SerializeField]
    [EventRef]
    private string turnOffOneshot = "event:/Objects/TreasureJob/Objects_MetalDetector_TurnOff";

    [SerializeField]
    private Transform grabTransform;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private GameObject hideWhenOff;

    private PlayerController grabbingPlayer;

    private FMOD.Studio.EventInstance soundInstance;

    private Coroutine detectingCoroutine = null;
    private TreasureSpot nearestSpot = null;

    private PlayerController localPlayer = null;

    private InputHintAction hintAction;

    private byte RPC_CLIENT_SET_ACTIVE_PLAYER = 0;

    private int refPreviousCount = 0;

    /// <summary>
    /// The hint action is built once, with OnUpdateDigAction as its handler, and reused for every
    /// AddHint.
    /// </summary>
    public TreasureMetalDetector()
    {
        hintAction = new InputHintAction(OnUpdateDigAction);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ACTIVE_PLAYER = networkObject.RegisterRPC(ClientSetActivePlayer);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        // The animator stays disabled until TurnOn, so the detector shows no motion while nobody
        // holds it.
        base.NetworkStart(networkObject);
        //Do nothing until running.
        animator.enabled = false;
    }

    private void OnDestroy()
    {
        // A held detector that is destroyed still has to take its Dig hint off the local player's
        // HUD.
        if(grabbingPlayer && grabbingPlayer.IsLocal())
        {
            OnLocalUngrab(grabbingPlayer);
        }

        if(soundInstance.isValid())
        {
            // Stopped at once rather than faded out, because the object is going away.
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        // Grabbing the original placed object makes it replace itself and counts that in
        // refPreviousCount instead of recording a holder.
        if(worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            refPreviousCount++;
            worldDynamicObject.ForceReplacement();
            return;
        }

        PlayerController playerController = character.GetPlayerController();
        // Only a change of holder is broadcast, together with the new holder's network ID.
        if(playerController != grabbingPlayer)
        {
            if(networkObject != null && networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE_PLAYER, RPCRecievers.AllBuffered, true, playerController.networkObject.GetNetworkID());
            }
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // While refPreviousCount is positive, a release sends nothing.
        if(refPreviousCount > 0)
        {
            return;
        }

        if(networkObject != null && networkObject.IsServer())
        {
            // Sending false with no ID clears the holder on every peer.
            networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE_PLAYER, RPCRecievers.AllBuffered, false);
        }
    }

    private void TurnOn(PlayerController playerController)
    {
        //Sound Instance
        if(!soundInstance.isValid())
        {
            // The sound instance is created once and left running. TurnOff clears the handle, so
            // the next TurnOn creates a fresh instance.
            soundInstance = RuntimeManager.CreateInstance(sound);
            RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, GetComponent<Rigidbody>());
            soundInstance.start();
        }

        //Turn On Animation
        if(animator)
        {
            // Closeness is reset to 0 before the animator is enabled, so it does not start from
            // the last value.
            animator.SetFloat("Close", 0.0f);
            animator.enabled = true;
        }

        if(hideWhenOff)
        {
            hideWhenOff.SetActive(true);
        }

        //Detecting
        if(detectingCoroutine == null)
        {
            // This guard stops a second TurnOn from starting a second coroutine.
            detectingCoroutine = StartCoroutine(Detecting());
        }
    }

    private void TurnOff(PlayerController playerController)
    {
        //Sound Instance
        if(soundInstance.isValid())
        {
            // Fading out, releasing and clearing the handle makes isValid return false, which the
            // checks in TurnOn and OnDestroy rely on.
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.release();
            soundInstance.clearHandle();
        }

        //Turn Off
        if(animator)
        {
            animator.enabled = false;
        }

        if(hideWhenOff)
        {
            hideWhenOff.SetActive(false);
        }

        //Detecting
        if(detectingCoroutine != null)
        {
            // Stopping the coroutine and resetting the field to null lets a later TurnOn start
            // detection again.
            StopCoroutine(detectingCoroutine);
            detectingCoroutine = null;
        }

        if(!string.IsNullOrEmpty(turnOffOneshot))
        {
            RuntimeManager.PlayOneShotAttached(turnOffOneshot, gameObject);
        }
    }

    private void OnLocalGrab(PlayerController playerController)
    {
        localPlayer = playerController;
    }

    private void OnLocalUngrab(PlayerController playerController)
    {
        if(localPlayer)
        {
            PlayerControllerInputHint playerControllerInputHint = localPlayer.GetPlayerControllerInputHint();
            if(playerControllerInputHint)
            {
                // Removes any Dig hint this detector added while the player was close.
                playerControllerInputHint.RemoveHint(this, Dig_ActionName);
            }
        }

        localPlayer = null;
    }

    private void OnUpdateDigAction(InputHintData hintData, Rewired.Player player)
    {
        // Only a press on the frame it happens digs, and nothing happens when no undug spot is
        // known.
        if(player.GetButtonDown(hintData.actionName))
        {
            if(nearestSpot)
            {
                // Dig sends the request to the server, which checks ownership and an 8.5-unit
                // range; the hint only shows within 3.5 units, well inside that range.
                nearestSpot.Dig(localPlayer);
            }
        }
    }

    private IEnumerator Detecting()
    {
        while(true)
        {
            // Yielding first means the first reading comes one frame after TurnOn.
            yield return null;

            // The distance stays at float.MaxValue when nobody holds the detector or no undug spot
            // exists, which gives a closeness of 0 and removes the hint.
            float dist = float.MaxValue;

            if(grabbingPlayer && grabbingPlayer.GetPlayerTransform())
            {
                // The distance is measured from the detector itself, not from the player.
                nearestSpot = UnitySingleton<TreasureSpotManager>.Instance.GetNearestTreasureSpot(transform.position, out dist);
            }
            else
            {
                nearestSpot = null;
            }

            float amount = 0.0f;
            if(dist < SOUND_DIST_MIN)
            {
                // Closeness is linear between the two limits. At a distance of 31.75 the amount is
                // 1 - 28.25 / 56.5 = 0.5, and at 3.5 it is 1. Nearer than 3.5 it goes above 1, for
                // example about 1.06 at a distance of 0.
                amount = 1.0f - (dist - SOUND_DIST_MAX) / (SOUND_DIST_MIN - SOUND_DIST_MAX);
            }

            //HUD - Interact
            if(localPlayer)
            {
                PlayerControllerInputHint inputHint = localPlayer.GetPlayerControllerInputHint();
                if(inputHint)
                {
                    if(dist < SOUND_DIST_MAX)
                    {
                        // The hint is added every frame while the detector is within
                        // SOUND_DIST_MAX and removed every frame while it is outside.
                        inputHint.AddHint(this, Dig_ActionName, "Dig", hintAction, -1, true);
                    }
                    else
                    {
                        inputHint.RemoveHint(this, Dig_ActionName);
                    }
                }
            }

            if(animator)
            {
                animator.SetFloat("Close", amount);
            }

            if(soundInstance.isValid())
            {
                soundInstance.setParameterByName("Amount", amount);
            }
        }
    }

    private void ClientSetActivePlayer(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bHasPlayer = reader.ReadBoolean();
        PlayerController playerController = null;
        if(bHasPlayer)
        {
            // The ID is read only when the flag is set, which matches the two ways the RPC is
            // sent. An ID with no matching controller gives null, and the detector turns off.
            playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        }

        if(playerController != grabbingPlayer)
        {
            // The old holder is turned off and loses its local hooks before the new holder is set
            // up, so at most one holder is ever active.
            if(grabbingPlayer != null)
            {
                TurnOff(grabbingPlayer);
                if(grabbingPlayer.IsLocal())
                {
                    OnLocalUngrab(grabbingPlayer);
                }
            }

            grabbingPlayer = playerController;

            if(grabbingPlayer != null)
            {
                TurnOn(grabbingPlayer);
                if(grabbingPlayer.IsLocal())
                {
                    OnLocalGrab(grabbingPlayer);
                }
            }
        }
    }

    public bool IsGrabable()
    {
        // The detector can be grabbed only while nobody holds it.
        return !grabbingPlayer;
    }
}
