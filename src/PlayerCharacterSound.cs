/*
 * Plays the player character's FMOD sounds (grabs, jumps, footsteps, landings, knockouts, impacts,
 * emotes, farts and a looping falling sound) and mirrors them to other peers through RPCs. Awake
 * hooks NetworkStart and RegisterRPCs onto PlayerCharacter callbacks. NetworkStart stores the
 * network object and calls LoadSounds, which starts the falling loop and caches FMOD parameter
 * IDs. Most gameplay sounds are decided on the server, which plays them locally and then sends a
 * byte event code, an impact velocity or an emote id. The client handlers return early on the
 * server and replay the sound elsewhere. PlayEvent, PlayEmote, PlayFart and SetLocalVelocity do
 * nothing until NetworkStart has set networkObject.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using UnityEngine;

using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerCharacterSound : MonoBehaviour
{
    /// <summary>
    /// The event paths are serialized fields, so values set in the inspector replace these
    /// defaults.
    /// </summary>
    [Header("General")]
    [EventRef, SerializeField] private string playerGrabSound = "event:/Player/Player_Grab";
    [EventRef, SerializeField] private string playerImpactSound = "event:/Player/Player_Impacts";
    [EventRef, SerializeField] private string playerJumpSound = "event:/Player/Player_Jump";
    [EventRef, SerializeField] private string playerFallingSound = "event:/Player/Player_2D_Falling";
    [EventRef, SerializeField] private string playerFartSound = "event:/Objects/Objects_RasberryFart";
    [EventRef, SerializeField] private string playerKnockoutSound = "event:/Player/Player_KnockedOut";

    [Header("Footsteps")]
    [EventRef, SerializeField] private string playerStepSound = "event:/Player/Player_Footstep";
    /// <summary>
    /// This is the minimum number of seconds between any two footsteps, and both feet share it. For
    /// example, a left step at 1.00s lets a right step at 1.15s be dropped, because 0.15 is less
    /// than 0.2.
    /// </summary>
    private const float FootStepSoundCooldown = 0.2f;

    [Header("Landed")]
    [EventRef, SerializeField] private string playerLandedSound = "event:/Player/Player_Land";

    [Header("Emote")]
    [EventRef, SerializeField] private string emote_1_sound = "event:/Player/Emotes/Player_Emote_Wave";
    [EventRef, SerializeField] private string emote_2_sound = "event:/Player/Emotes/Player_Emote_Sad";
    [EventRef, SerializeField] private string emote_3_sound = "event:/Player/Emotes/Player_Emote_FollowMe";
    [EventRef, SerializeField] private string emote_4_sound = "event:/Player/Emotes/Player_Emote_Heart";
    [EventRef, SerializeField] private string emote_5_sound = "event:/Player/Emotes/Player_Emote_NeedHelp";
    [EventRef, SerializeField] private string emote_6_sound = "event:/Player/Emotes/Player_Emote_Happy";

    /// <summary>
    /// Values travel over the network as a single byte cast from this enum. Sender and receiver map
    /// bytes back by member order, so reordering members changes which sound a received byte plays.
    /// </summary>
    public enum PlayerSoundEvent : byte
    {
        LGrab,
        RGrab,
        Jump,
        LStep,
        RStep,
        Landed,
        Knockout
    }

    /// <summary>
    /// These RPC ids are assigned in RegisterRPCs and stay zero until that callback runs.
    /// </summary>
    private byte RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT;
    private byte RPC_CLIENT_PLAYERCHARACTER_SPLASH_EVENT;
    private byte RPC_CLIENT_PLAYERCHARACTER_FART;
    private byte RPC_CLIENT_PLAYERCHARACTER_IMPACT_VELOCITY;
    private byte RPC_CLIENT_PLAYERCHARACTER_EMOTE;

    /// <summary>
    /// The FMOD parameter IDs below are filled by LoadSounds from the event descriptions. Until
    /// then they hold default values.
    /// </summary>
    FMOD.Studio.PARAMETER_ID playerStepSound_FootstepSurface;
    FMOD.Studio.PARAMETER_ID playerLandedSound_FootstepSurface;

    private PlayerCharacter playerCharacter;
    private PlayerCharacterMovement playerCharacterMovement;

    private PlayerBody playerBody;
    /// <summary>
    /// The feet are fetched from PlayerBody in Start. Footstep sounds need both feet, while the
    /// landed sound needs only the left foot.
    /// </summary>
    private RagdollFoot leftFoot, rightFoot;

    // Footsteps cooldown
    private float footstepLastTime = 0.0f;

    /// <summary>
    /// This is set in NetworkStart. While it is null, PlayEvent, PlayEmote, PlayFart and
    /// SetLocalVelocity return without doing anything.
    /// </summary>
    private HawkNetworkObject networkObject;

    /// <summary>
    /// This is the only FMOD instance this component keeps a handle to. It is created and started
    /// in LoadSounds and stopped and released in OnDestroy.
    /// </summary>
    FMOD.Studio.EventInstance playerFallingInstance;
    FMOD.Studio.PARAMETER_ID playerFallingInstance_Velocity_Y;

    FMOD.Studio.PARAMETER_ID playerImpact_ImpactVelocity;

    /// <summary>
    /// When false, PlayImpact returns before playing or forwarding anything. This also applies to
    /// impacts replayed from a server RPC.
    /// </summary>
    private bool bAllowImpactSound = true;

    private void Awake()
    {
        playerCharacter = GetComponent<PlayerCharacter>();
        
        // Subscribes to PlayerCharacter's callbacks so NetworkStart and RegisterRPCs run when that
        // component raises them. The network object is only known from that point on.
        playerCharacter.networkStart.AddCallback(NetworkStart);
        playerCharacter.registerRPCs.AddCallback(RegisterRPCs);

        playerBody = GetComponentInChildren<PlayerBody>();
    }

    private void Start()
    {
        if (playerCharacter)
        {
            // Foot
            leftFoot = playerBody.GetLeftFoot();
            rightFoot = playerBody.GetRightFoot();
            // Footstep handlers are subscribed only when both feet exist. Otherwise no step sounds
            // are triggered from foot contacts.
            if (leftFoot && rightFoot)
            {
                leftFoot.onFootStep += OnLeftFootStep;
                rightFoot.onFootStep += OnRightFootStep;
            }

            playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();

            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                // Knockout is raised on the server. PlayEvent plays it there and, as the server,
                // forwards it reliably to all peers.
                ragdollController.onServerKnockout += () => { PlayEvent(PlayerSoundEvent.Knockout); };
            }
        }
    }

    void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        // Sounds are loaded only after the network object exists.
        LoadSounds();
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        // Each handler's returned byte id is stored so the matching send call can target it.
        RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT = networkObject.RegisterRPC(ClientSoundEvent);
        RPC_CLIENT_PLAYERCHARACTER_FART = networkObject.RegisterRPC(ClientFartEvent);
        RPC_CLIENT_PLAYERCHARACTER_IMPACT_VELOCITY = networkObject.RegisterRPC(ClientImpactVelocity);
        RPC_CLIENT_PLAYERCHARACTER_EMOTE = networkObject.RegisterRPC(ClientEmote);
    }

    /// <summary>
    /// Loads Sounds and Events
    /// </summary>
    private void LoadSounds()
    {
        // Without a body nothing is loaded and the falling instance stays invalid, so
        // SetLocalVelocity and OnDestroy skip it.
        if (!playerBody)
        {
            return;
        }

        // Falling
        playerFallingInstance = FMODUnity.RuntimeManager.CreateInstance(playerFallingSound);
        if (playerFallingInstance.isValid())
        {
            FMOD.Studio.EventDescription playerFallingInstanceParamters = FMODUnity.RuntimeManager.GetEventDescription(playerFallingSound);
            FMOD.Studio.PARAMETER_DESCRIPTION paramaterDescription_1;
            playerFallingInstanceParamters.getParameterDescriptionByName("PlayerVelocityY", out paramaterDescription_1);
            playerFallingInstance_Velocity_Y = paramaterDescription_1.id;
            // The falling loop is started once and attached to the body so it follows the
            // rigidbody. Afterwards only its PlayerVelocityY parameter changes, through
            // SetLocalVelocity.
            playerFallingInstance.start();
            FMODUnity.RuntimeManager.AttachInstanceToGameObject(playerFallingInstance, playerBody.transform, playerBody.GetRigidbody());
        }

        // Step
        FMOD.Studio.EventDescription steppingInstanceParamters = FMODUnity.RuntimeManager.GetEventDescription(playerStepSound);
        // If the step event cannot be found, the surface parameter ID keeps its default value.
        if (steppingInstanceParamters.isValid())
        {
            FMOD.Studio.PARAMETER_DESCRIPTION paramaterDescription_1;
            steppingInstanceParamters.getParameterDescriptionByName("FootstepSurface", out paramaterDescription_1);
            playerStepSound_FootstepSurface = paramaterDescription_1.id;
        }
        
        // Landed
        FMOD.Studio.EventDescription landedInstanceParamters = FMODUnity.RuntimeManager.GetEventDescription(playerLandedSound);
        if (landedInstanceParamters.isValid())
        {
            FMOD.Studio.PARAMETER_DESCRIPTION paramaterDescription_1;
            landedInstanceParamters.getParameterDescriptionByName("FootstepSurface", out paramaterDescription_1);
            playerLandedSound_FootstepSurface = paramaterDescription_1.id;
        }

        // Impact
        FMOD.Studio.EventDescription impactInstanceParamters = FMODUnity.RuntimeManager.GetEventDescription(playerImpactSound);
        if (impactInstanceParamters.isValid())
        {
            FMOD.Studio.PARAMETER_DESCRIPTION paramaterDescription_1;
            impactInstanceParamters.getParameterDescriptionByName("ImpactVelocity", out paramaterDescription_1);

            playerImpact_ImpactVelocity = paramaterDescription_1.id;
        }
    }

    /// <summary>
    /// Only the owning peer drives the falling loop's PlayerVelocityY with the local y velocity.
    /// Other peers never update that parameter.
    /// </summary>
    public void SetLocalVelocity(Vector3 localVelocity)
    {
        if (!playerFallingInstance.isValid() || networkObject == null)
        {
            return;
        }

        if (networkObject.IsOwner())
        {
            playerFallingInstance.setParameterByID(playerFallingInstance_Velocity_Y, localVelocity.y);
        }
    }

    /// <summary>
    /// If bOwnerOnly is false, every calling peer plays the sound, and the server also sends it to
    /// all peers. If bOwnerOnly is true, only the owner plays it locally, and a non-owner server
    /// sends it only to the owner.
    /// </summary>
    public void PlayEvent(PlayerSoundEvent playerSoundEvent, bool bOwnerOnly = false, bool bReliable = true)
    {
        if (!playerBody)
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        if (!bOwnerOnly || networkObject.IsOwner())
        {
            PlayOneShot_Internal(playerSoundEvent);
        }

        if (networkObject.IsServer())
        {
            // When the server is itself the owner of an owner-only sound, it has already played it
            // above and nobody else needs it.
            if (networkObject.IsOwner() && bOwnerOnly)
            {
                return;
            }

            PlayOneShotNetworked_Internal(playerSoundEvent, bOwnerOnly, bReliable);
        }
    }

    private void PlayOneShot_Internal(PlayerSoundEvent playerSoundEvent)
    {
        // LGrab and RGrab share one grab event. Steps and landings go through helpers that set the
        // surface parameter.
        switch (playerSoundEvent)
        {
            case PlayerSoundEvent.LGrab: FMODUnity.RuntimeManager.PlayOneShotAttached(playerGrabSound, playerBody.gameObject); break;
            case PlayerSoundEvent.RGrab: FMODUnity.RuntimeManager.PlayOneShotAttached(playerGrabSound, playerBody.gameObject); break;
            case PlayerSoundEvent.Jump: FMODUnity.RuntimeManager.PlayOneShotAttached(playerJumpSound, playerBody.gameObject); break;
            case PlayerSoundEvent.Knockout: FMODUnity.RuntimeManager.PlayOneShotAttached(playerKnockoutSound, playerBody.gameObject); break;
            case PlayerSoundEvent.LStep:
            case PlayerSoundEvent.RStep: PlayStepOneShot(playerSoundEvent); break;
            case PlayerSoundEvent.Landed: PlayLandedOneStep(); break;
        }
    }

    private void PlayLandedOneStep()
    {
        if (!leftFoot || !playerBody)
        {
            return;
        }

        // The landing surface is read from the left foot only. Being in water overrides it.
        WobblySurface wobblySurfaceMaterial = leftFoot.GetCurrentWobblySurfaceMaterial();

        if (playerCharacterMovement)
        {
            if (playerCharacterMovement.IsInWater()) wobblySurfaceMaterial = WobblySurface.Water;
        }

        FMOD.Studio.EventInstance landedInstance = FMODUnity.RuntimeManager.CreateInstance(playerLandedSound);
        // The surface enum's byte value becomes the FootstepSurface parameter value.
        landedInstance.setParameterByID(playerLandedSound_FootstepSurface, (byte)wobblySurfaceMaterial);
        FMODUnity.RuntimeManager.AttachInstanceToGameObject(landedInstance, playerBody.transform, playerBody.GetRigidbody());

        landedInstance.start();
        // Releasing right after start lets FMOD free the one-shot instance once it finishes, so no
        // handle is kept.
        landedInstance.release();
    }

    /// <summary>
    /// Any peer can play an impact locally. The server also forwards the velocity unreliably, and
    /// clients replay it through ClientImpactVelocity, which calls back here without re-sending
    /// because they are not the server.
    /// </summary>
    public void PlayImpact(float impact)
    {
        if (!bAllowImpactSound)
        {
            return;
        }

        FMOD.Studio.EventInstance impactInstance = FMODUnity.RuntimeManager.CreateInstance(playerImpactSound);
        impactInstance.setParameterByID(playerImpact_ImpactVelocity, impact);
        FMODUnity.RuntimeManager.AttachInstanceToGameObject(impactInstance, playerBody.transform, playerBody.GetRigidbody());

        impactInstance.start();
        impactInstance.release();

        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAYERCHARACTER_IMPACT_VELOCITY, RPCRecievers.All, impact);
            }
        }
    }

    /// <summary>
    /// Only the server may start an emote. It plays the emote locally, then sends the emote as a
    /// byte to all peers over the reliable channel.
    /// </summary>
    public void PlayEmote(CharacterEmote emote)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        PlayEmote_Internal(emote);

        networkObject.SendRPC(RPC_CLIENT_PLAYERCHARACTER_EMOTE, RPCRecievers.All, (byte)emote);
    }

    private void PlayEmote_Internal(CharacterEmote emote)
    {
        // Emote values outside Emote_1 to Emote_6 play nothing.
        switch(emote)
        {
            case CharacterEmote.Emote_1: FMODUnity.RuntimeManager.PlayOneShotAttached(emote_1_sound, playerBody.gameObject); break;
            case CharacterEmote.Emote_2: FMODUnity.RuntimeManager.PlayOneShotAttached(emote_2_sound, playerBody.gameObject); break;
            case CharacterEmote.Emote_3: FMODUnity.RuntimeManager.PlayOneShotAttached(emote_3_sound, playerBody.gameObject); break;
            case CharacterEmote.Emote_4: FMODUnity.RuntimeManager.PlayOneShotAttached(emote_4_sound, playerBody.gameObject); break;
            case CharacterEmote.Emote_5: FMODUnity.RuntimeManager.PlayOneShotAttached(emote_5_sound, playerBody.gameObject); break;
            case CharacterEmote.Emote_6: FMODUnity.RuntimeManager.PlayOneShotAttached(emote_6_sound, playerBody.gameObject); break;
        }
    }

    /// <summary>
    /// Unlike the other sounds, this method has no server check. With bNetworked set to false it
    /// plays only on the calling peer.
    /// </summary>
    public void PlayFart(float pitch, bool bEcho, bool bNetworked = true)
    {
        if (networkObject == null)
        {
            return;
        }

        if (bNetworked)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAYERCHARACTER_FART, RPCRecievers.All, pitch, bEcho);
        }

        PlayFartInternal(pitch, bEcho);
    }

    private void PlayFartInternal(float pitch, bool bEcho)
    {
        FMOD.Studio.EventInstance fartInstance = FMODUnity.RuntimeManager.CreateInstance(playerFartSound);

        if (fartInstance.isValid())
        {
            // The Echo parameter is set by name to 1 or 0, converted from the bool.
            fartInstance.setParameterByName("Echo", System.Convert.ToSingle(bEcho));
            FMODUnity.RuntimeManager.AttachInstanceToGameObject(fartInstance, playerBody.transform, playerBody.GetRigidbody());
            // The given pitch is applied as the instance's pitch multiplier.
            fartInstance.setPitch(pitch);
            fartInstance.start();
            fartInstance.release();
        }
    }

    private void PlayStepOneShot(PlayerSoundEvent playerSoundEvent)
    {
        if (!leftFoot || !rightFoot || !playerBody)
        {
            return;
        }

        // The cooldown is checked before the timestamp updates, so a dropped step does not push
        // the next allowed step further out.
        if ((Time.time - footstepLastTime) < FootStepSoundCooldown)
        {
            return;
        }

        footstepLastTime = Time.time;

        // General stays only if the event is neither LStep nor RStep. Water overrides the foot's
        // own surface.
        WobblySurface wobblySurfaceMaterial = WobblySurface.General;

        if (playerCharacterMovement && playerCharacterMovement.IsInWater())
        {
            wobblySurfaceMaterial = WobblySurface.Water;
        }
        else
        {
            if (playerSoundEvent == PlayerSoundEvent.LStep) wobblySurfaceMaterial = leftFoot.GetCurrentWobblySurfaceMaterial();
            if (playerSoundEvent == PlayerSoundEvent.RStep) wobblySurfaceMaterial = rightFoot.GetCurrentWobblySurfaceMaterial();
        }

        FMOD.Studio.EventInstance steppingInstance = FMODUnity.RuntimeManager.CreateInstance(playerStepSound);
        steppingInstance.setParameterByID(playerStepSound_FootstepSurface, (byte)wobblySurfaceMaterial);
        FMODUnity.RuntimeManager.AttachInstanceToGameObject(steppingInstance, playerBody.transform, playerBody.GetRigidbody());
        steppingInstance.start();
        steppingInstance.release();
    }

    /// <summary>
    /// bReliable chooses between SendRPC and SendRPCUnreliable, and bOwnerOnly chooses the owner or
    /// all peers as the target. The payload is always the event's byte.
    /// </summary>
    private void PlayOneShotNetworked_Internal(PlayerSoundEvent soundEvent, bool bOwnerOnly = false, bool bReliable = true)
    {
        if (bReliable)
        {
            if (bOwnerOnly)
            {
                networkObject.SendRPC(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT, networkObject.GetOwner(), (byte)soundEvent);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT, RPCRecievers.All, (byte)soundEvent);
            }
        }
        else
        {
            if (bOwnerOnly)
            {
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT, networkObject.GetOwner(), (byte)soundEvent);
            }
            else
            {
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAYERCHARACTER_SOUND_EVENT, RPCRecievers.All, (byte)soundEvent);
            }
        }
    }

    /// <summary>
    /// Only the server turns foot contacts into step sounds, and only while grounded. It passes
    /// unreliable delivery, which suits frequent steps.
    /// </summary>
    private void OnLeftFootStep(RagdollFoot foot)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (playerCharacterMovement)
        {
            if (playerCharacterMovement.IsGrounded())
            {
                PlayEvent(PlayerSoundEvent.LStep, false, false);
            }
        }
    }

    private void OnRightFootStep(RagdollFoot foot)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (playerCharacterMovement)
        {
            if (playerCharacterMovement.IsGrounded())
            {
                PlayEvent(PlayerSoundEvent.RStep, false, false);
            }
        }
    }

    /// <summary>
    /// Stopping immediately and releasing frees the long-lived falling loop together with this
    /// component.
    /// </summary>
    private void OnDestroy()
    {
        if (playerFallingInstance.isValid())
        {
            playerFallingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            playerFallingInstance.release();
        }
    }

    private void ClientEmote(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server played the emote before broadcasting, so it skips the echoed message.
        if (networkObject.IsServer())
        {
            return;
        }

        CharacterEmote emote = (CharacterEmote)reader.ReadByte();
        PlayEmote_Internal(emote);
    }

    private void ClientImpactVelocity(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        float impactVelocity = reader.ReadSingle();
        // A replayed impact still respects bAllowImpactSound on the receiving peer.
        PlayImpact(impactVelocity);
    }

    /// <summary>
    /// This handler has no server check, so every peer that receives the message plays the fart.
    /// </summary>
    private void ClientFartEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        float pitch = reader.ReadSingle();
        bool bEchoEnabled = reader.ReadBoolean();

        PlayFartInternal(pitch, bEchoEnabled);
    }

    private void ClientSoundEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        PlayerSoundEvent soundEvent = (PlayerSoundEvent)reader.ReadByte();

        // On a client, IsServer is false, so PlayEvent only plays locally and forwards nothing.
        PlayEvent(soundEvent, false, true);
    }

    /// <summary>
    /// This toggles whether PlayImpact produces and forwards impact sounds on this peer.
    /// </summary>
    public void SetAllowImpactSound(bool bAllowImpactSound)
    {
        this.bAllowImpactSound = bAllowImpactSound;
    }

    public bool IsAllowImpactSound()
    {
        return bAllowImpactSound;
    }
}
