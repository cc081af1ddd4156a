/*
 * Runs a sword-in-the-stone puzzle. A trigger collider reports swords entering, and the server
 * seats the sword. Through registered RPCs it tells every client which sound, dialog and parenting
 * to apply, then either fires the animator's completion trigger or throws a wrong sword back out.
 * Open is public and server-only; it switches every component registered under the open GUID
 * through IWobblySetBool, spawns a networked treasure-room prefab and asks each nearby player's
 * owner to unlock an achievement. activeSword and lastSwordEjectTime together gate new insertions,
 * so one sword is handled at a time and an ejected sword gets a one-second grace period.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// NetworkStart disables this Animator on non-server peers, and the coroutine fires its completion
/// trigger on the server.
/// </summary>
[RequireComponent(typeof(Animator))]
public class KnightSwordHole : HawkNetworkBehaviour
{
    /// <summary>
    /// PARAMS:
    /// 1) isCorrectSword (bool)
    /// </summary>
    byte RPC_CLIENT_PLAY_SWORD_SOUND;
    /// <summary>
    /// PARAMS:
    /// 1) isCorrectSword (bool)
    /// </summary>
    byte RPC_CLIENT_PLAY_DIALOG;
    /// <summary>
    /// PARAMS:
    /// 1) uint swordnetworkId
    /// 2) bool bParent
    /// </summary>
    byte RPC_CLIENT_SET_SWORD_PARENT;
    /// <summary>
    /// PARAMS:
    /// 1) uint userNetworkId
    /// </summary>
    byte RPC_CLIENT_UNLOCK_ACHIEVEMENT;

    /// <summary>
    /// Compared by exact string equality with the inserted sword's GUIDComponent string; any other
    /// sword takes the wrong-sword path.
    /// </summary>
    [SerializeField]
    private string correctSwordGUID;
    /// <summary>
    /// Parent for a seated sword; when unset the sword is neither moved nor reparented, and no
    /// parent RPC is sent.
    /// </summary>
    [SerializeField]
    private Transform swordPlacement;
    /// <summary>
    /// Ejection pose; a wrong sword gets its physics restored only when both this and its Rigidbody
    /// exist.
    /// </summary>
    [SerializeField]
    private Transform swordPlacementOut;
    [SerializeField]
    private Transform wrongSwordForceDirection;
    /// <summary>
    /// Applied as an impulse along wrongSwordForceDirection.forward, so mass reduces the resulting
    /// speed.
    /// </summary>
    [SerializeField]
    private float wrongSwordForce = 20;
    /// <summary>
    /// Set directly as angular velocity on all three axes, so 50 gives (50, 50, 50) rad/s, about
    /// 86.6 rad/s in magnitude.
    /// </summary>
    [SerializeField]
    private float wrongSwordForceTorque = 50;
    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    /// <summary>
    /// Parsed once in Awake into openGuid, and that key is used for all IWobblySetBool lookups.
    /// </summary>
    [SerializeField]
    private string openGUIDStr;
    /// <summary>
    /// Parsed with Guid.Parse on every dialog RPC, not cached.
    /// </summary>
    [SerializeField]
    private string ghostNPCGUIDStr;
    [SerializeField]
    private NPCDialogScriptableObject correctDialog;
    [SerializeField]
    private NPCDialogScriptableObject wrongDialog;
    [SerializeField, FMODUnity.EventRef]
    private string correctSwordSound = "event:/Objects/Objects_SwordCave_CorrectSword";
    [SerializeField, FMODUnity.EventRef]
    private string wrongSwordSound = "event:/Objects/Objects_SwordCave_WrongSword";
    [SerializeField]
    private GameObject knightTreasureRoomPrefab;
    /// <summary>
    /// Radius for both camera shake and achievement recipients.
    /// </summary>
    [SerializeField]
    private float shakeRadius = 50;
    [SerializeField, Header("Camera Shake Settings")]
    private CameraShakeSettings cameraShake;

    private Guid openGuid;

    private bool bOpened;

    /// <summary>
    /// Non-null while a sword is seated or being processed; only the wrong-sword path clears it, so
    /// a correct sword keeps the hole occupied.
    /// </summary>
    private KnightSword activeSword;
    /// <summary>
    /// Time.time of the last ejection, used for the one-second re-entry grace in
    /// OnColliderTriggerEnter.
    /// </summary>
    private float lastSwordEjectTime;

    /// <summary>
    /// Spawned by Open and destroyed with this object in OnDestroy.
    /// </summary>
    private HawkNetworkBehaviour treasureRoomInstance;

    protected override void Awake()
    {
        base.Awake();
        if (colliderTrigger)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
        Guid.TryParse(openGUIDStr, out openGuid);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_SWORD_SOUND = networkObject.RegisterRPC(ClientPlaySwordSound);
        RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog);
        RPC_CLIENT_SET_SWORD_PARENT = networkObject.RegisterRPC(ClientSetSwordParent);
        RPC_CLIENT_UNLOCK_ACHIEVEMENT = networkObject.RegisterRPC(ClientUnlockAchievement);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (!networkObject.IsServer())
        {
            Animator animator = GetComponent<Animator>();
            if (animator)
            {
                animator.enabled = false;
            }
        }
    }

    private void OnEnable()
    {
        if (GUIDComponentManager.Instance)
        {
            // Components assigned to the GUID after this point receive the current opened state
            // through OnOpenGUIDComponentAssigned.
            GUIDComponentManager.Instance.AddAssignedCallback(openGuid, OnOpenGUIDComponentAssigned);
        }

        // Re-applies an opened state that OnDisable reset.
        if (bOpened)
        {
            SetOpened(true);
        }
    }

    private void OnDisable()
    {
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(openGuid, OnOpenGUIDComponentAssigned);
        }
        
        if (bOpened)
        {
            // Resets the world components while disabled, then restores the flag so OnEnable
            // re-opens them; without the reassignment the opened state would be lost across a
            // disable/enable cycle.
            SetOpened(false);
            bOpened = true;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The spawned room is owned by this hole, so it is destroyed over the network when the
        // hole goes away.
        if (treasureRoomInstance && treasureRoomInstance.networkObject != null)
        {
            treasureRoomInstance.networkObject.Destroy();
        }
    }

    private void OnOpenGUIDComponentAssigned(GUIDComponent component)
    {
        IWobblySetBool wobblySetBool = component.GetComponent<IWobblySetBool>();
        if (wobblySetBool != null)
        {
            wobblySetBool.Set(bOpened);
        }
    }

    public void Open()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        SetOpened(true);

        if (knightTreasureRoomPrefab)
        {
            // The spawn callback can arrive after this object is destroyed; the Unity null check
            // on gameObject then destroys the orphaned room.
            NetworkPrefab.SpawnNetworkPrefab(knightTreasureRoomPrefab, (x) => { treasureRoomInstance = x; if (!gameObject && treasureRoomInstance) { treasureRoomInstance.networkObject.Destroy(); } });
        }

        HashSet<PlayerController> controllers = GetControllersInArea();
        foreach (PlayerController controller in controllers)
        {
            // Sent only to each player's owner with that player's network ID; the client handler
            // checks that the controller is local before unlocking.
            networkObject.SendRPC(RPC_CLIENT_UNLOCK_ACHIEVEMENT, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Not server-gated: it sets the flag and pushes it to every live component under openGuid,
    /// skipping a null list and destroyed entries.
    /// </summary>
    public void SetOpened(bool bOpened)
    {
        this.bOpened = bOpened;

        if (GUIDComponentManager.InstanceExists)
        {
            List<GUIDComponent> components = GUIDComponentManager.Instance.GetGUIDComponents(openGuid);
            if (components != null)
            {
                foreach (GUIDComponent component in components)
                {
                    if (component)
                    {
                        IWobblySetBool wobblySetBool = component.GetComponent<IWobblySetBool>();
                        if (wobblySetBool != null)
                        {
                            wobblySetBool.Set(bOpened);
                        }
                    }
                }
            }
        }
    }

    private void OnSwordPutIn(KnightSword knightSword)
    {
        // Checked before the server test so a second sword is ignored while one is being handled.
        if (activeSword)
            return;

        if (networkObject == null || !networkObject.IsServer())
            return;

        activeSword = knightSword;

        HashSet<PlayerController> controllers = GetControllersInArea();
        foreach (PlayerController controller in controllers)
        {
            controller.ShakeCamera(cameraShake);
        }

        StartCoroutine(OnSwordPutIn_Coroutine(knightSword));
    }

    /// <summary>
    /// Overlaps non-trigger colliders on the Ragdoll layer; the HashSet collapses a player's many
    /// ragdoll colliders into one controller, so a player touching with ten colliders is counted
    /// once.
    /// </summary>
    private HashSet<PlayerController> GetControllersInArea()
    {
        Collider[] colliders = Physics.OverlapSphere(transform.position, shakeRadius, LayerMask.GetMask("Ragdoll"), QueryTriggerInteraction.Ignore);
        HashSet<PlayerController> controllers = new HashSet<PlayerController>();
        foreach (Collider collider in colliders)
        {
            PlayerCharacter playerCharacter = collider.GetComponentInParent<PlayerCharacter>();
            if (playerCharacter)
            {
                controllers.Add(playerCharacter.GetPlayerController());
            }
        }
        return controllers;
    }

    private IEnumerator OnSwordPutIn_Coroutine(KnightSword knightSword)
    {
        bool bCorrectSword = false;

        if (knightSword)
        {
            GrabStat grabStat = knightSword.GetComponent<GrabStat>();
            if (grabStat)
            {
                // Hands are released and grabbing disabled before seating, so nobody can pull the
                // sword out while it is kinematic.
                grabStat.ForceUngrabAll();
                grabStat.SetIsGrabbable(false);
            }

            GUIDComponent swordGUIDComponent = knightSword.GetComponent<GUIDComponent>();
            if (swordGUIDComponent && swordGUIDComponent.GetGUIDString() == correctSwordGUID)
            {
                bCorrectSword = true;
            }

            networkObject.SendRPC(RPC_CLIENT_PLAY_SWORD_SOUND, RPCRecievers.All, bCorrectSword);

            Rigidbody swordRigidbody = knightSword.GetComponent<Rigidbody>();
            if (swordRigidbody && swordPlacement)
            {
                knightSword.transform.parent = swordPlacement;
                // Kinematic, collision-free and uninterpolated, so the sword snaps to the
                // placement and stays there instead of being simulated.
                swordRigidbody.isKinematic = true;
                swordRigidbody.detectCollisions = false;
                swordRigidbody.interpolation = RigidbodyInterpolation.None;
                swordRigidbody.position = swordPlacement.transform.position;
                swordRigidbody.rotation = swordPlacement.transform.rotation;

                swordRigidbody.transform.localPosition = Vector3.zero;
                swordRigidbody.transform.localRotation = Quaternion.identity;
                swordRigidbody.angularVelocity = Vector3.zero;
                swordRigidbody.velocity = Vector3.zero;
            }

            HawkNetworkBehaviour swordNetworkBehaviour = knightSword.GetComponent<HawkNetworkBehaviour>();
            if (swordNetworkBehaviour)
            {
                // Buffered to all, so clients joining later also replay the parenting.
                networkObject.SendRPC(RPC_CLIENT_SET_SWORD_PARENT, true, RPCRecievers.AllBuffered, swordNetworkBehaviour.networkObject.GetNetworkID(), true);
            }
        }

        // Sequence: the sound plays at 0 s, the ghost dialog at 1 s, and the outcome at 3.5 s.
        yield return new WaitForSeconds(1f);

        networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, RPCRecievers.All, bCorrectSword);

        yield return new WaitForSeconds(2.5f);

        // A correct sword triggers tComplete and is never cleared from activeSword, so no further
        // insertion is accepted.
        if (bCorrectSword)
        {
            Animator animator = GetComponent<Animator>();
            if (animator)
            {
                animator.SetTrigger("tComplete");
            }
        }
        else
        {
            if (knightSword)
            {
                Rigidbody swordRigidbody = knightSword.GetComponent<Rigidbody>();
                if (swordRigidbody && swordPlacementOut)
                {
                    // Reverses the seating settings so the sword falls back into normal physics at
                    // swordPlacementOut.
                    swordRigidbody.isKinematic = false;
                    swordRigidbody.detectCollisions = true;
                    swordRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                    swordRigidbody.position = swordPlacementOut.transform.position;
                    swordRigidbody.rotation = swordPlacementOut.transform.rotation;

                    if (wrongSwordForceDirection)
                    {
                        swordRigidbody.AddForce(wrongSwordForceDirection.forward * wrongSwordForce, ForceMode.Impulse);
                        swordRigidbody.angularVelocity = Vector3.one * wrongSwordForceTorque;
                    }
                }
                
                knightSword.transform.parent = null;

                HawkNetworkBehaviour swordNetworkBehaviour = knightSword.GetComponent<HawkNetworkBehaviour>();
                if (swordNetworkBehaviour)
                {
                    // Buffered unparenting replaces the earlier buffered parent state for clients
                    // replaying it.
                    networkObject.SendRPC(RPC_CLIENT_SET_SWORD_PARENT, true, RPCRecievers.AllBuffered, swordNetworkBehaviour.networkObject.GetNetworkID(), false);
                }

                GrabStat grabStat = knightSword.GetComponent<GrabStat>();
                if (grabStat)
                {
                    grabStat.SetIsGrabbable(true);
                }
            }

            activeSword = null;
            // Starts the grace period. Ejected at t=10.0, a re-entry at t=10.6 is ignored and one
            // at t=11.0 is accepted.
            lastSwordEjectTime = Time.time;
        }
    }

    /// <summary>
    /// Runs on every peer; OnSwordPutIn drops the event on non-servers.
    /// </summary>
    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (activeSword)
            return;

        if (Time.time - lastSwordEjectTime < 1f)
            return;

        KnightSword knightSword = collider.gameObject.GetComponentElseParent<KnightSword>();

        if (knightSword)
        {
            OnSwordPutIn(knightSword);
        }
    }

    private void ClientUnlockAchievement(HawkNetReader reader, HawkRPCInfo info)
    {
        uint userNetworkId = reader.ReadUInt32();
        PlayerController controller = GameInstance.Instance.GetPlayerControllerByNetworkID(userNetworkId);
        // Owners receive the RPC, but the local check still guards against the ID resolving to
        // another player's controller.
        if (controller && controller.IsLocal())
        {
            AchievementManager.Instance.UnlockAchievement(WobblyAchievement.CHOOSE_WISELY, controller);
        }
    }

    private void ClientSetSwordParent(HawkNetReader reader, HawkRPCInfo info)
    {
        uint swordnetworkId = reader.ReadUInt32();
        bool bParent = reader.ReadBoolean();

        // A buffered RPC can arrive before the sword's network object exists on this client, so
        // parenting waits for it; the check inside covers this hole being destroyed meanwhile.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(swordnetworkId, (x) =>
        {
            if (this && gameObject && swordPlacement)
            {
                if (bParent)
                {
                    x.transform.parent = swordPlacement;
                    x.transform.localPosition = Vector3.zero;
                    x.transform.localRotation = Quaternion.identity;
                }
                else
                {
                    x.transform.parent = null;
                }
            }
        }));
    }

    private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bCorrectSword = reader.ReadBoolean();

        // The ghost NPC is found by GUID on each call; nothing plays if it or its PlayerNPCDialog
        // is absent.
        GUIDComponent ghostNPCComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(Guid.Parse(ghostNPCGUIDStr));
        if (ghostNPCComponent)
        {
            PlayerNPCDialog ghostNPCDialog = ghostNPCComponent.GetComponent<PlayerNPCDialog>();
            if (ghostNPCDialog)
            {
                if (bCorrectSword)
                {
                    ghostNPCDialog.PlayDialog(correctDialog, NPCDialogType.Normal);
                }
                else
                {
                    ghostNPCDialog.PlayDialog(wrongDialog, NPCDialogType.Normal);
                }
            }
        }
    }

    private void ClientPlaySwordSound(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bCorrectSword = reader.ReadBoolean();
        if (bCorrectSword)
        {
            // Both sounds play as one-shots at the hole's position, not the sword's.
            RuntimeManager.PlayOneShot(correctSwordSound, transform.position);
        }
        else
        {
            RuntimeManager.PlayOneShot(wrongSwordSound, transform.position);
        }
    }
}
