/*
 * Collectible present that tracks on the server which player controllers have collected it, and
 * drives per-player visuals and rewards through owner-targeted RPCs. A player body touching it on
 * the server unlocks it with rewards. A client can also report an unlock or a lock for its own
 * controller; the server accepts that only from the controller's owner and records it without
 * rewards. The owning client's unlocker is then told, and a fresh unlock also plays a coloured
 * particle burst and a sound. Its PresentManager assignment follows the GUID through changes and
 * removal.
 */
using UnityEngine;
using HawkNetworking;
using System;
using System.Collections.Generic;
using FMODUnity;

[ExecuteInEditMode]
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
[RequireComponent(typeof(PlayerVisibilityMaterialRenderer))]
public class Present : HawkNetworkBehaviour, IPresentCount
{
    /// <summary>
    /// Server RPCs carry a client's lock or unlock report; client RPCs go only to the owner of the
    /// affected controller.
    /// </summary>
    private byte RPC_CLIENT_PRESENT_UNLOCKED;
    private byte RPC_SERVER_PRESENT_UNLOCKED;    
    private byte RPC_SERVER_PRESENT_LOCKED;
    private byte RPC_CLIENT_PRESENT_LOCKED;
    
    private static readonly int Property_ReplaceColourId = Shader.PropertyToID("_ReplaceColor");

    /// <summary>
    /// Server-side record of who has unlocked the present; stops a second unlock or reward for the
    /// same controller.
    /// </summary>
    private List<PlayerController> controllersUnlocked = new List<PlayerController>();
    
    [SerializeField]
    private RewardData[] rewards;

    /// <summary>
    /// When set, NetworkStart does not assign the present to the PresentManager.
    /// </summary>
    [SerializeField]
    private bool bCodeHandledGenerateid;

    [SerializeField]
    [HawkReadOnly]
    private bool bGeneratedid;

    [SerializeField]
    private Material collectedMaterial;

    [SerializeField]
    private Transform particleTransform;

    [SerializeField]
    private BaseParticle collectionParticlePrefab;

    [SerializeField]
    [EventRef]
    private string presentUnlockSound = "event:/Objects/Objects_PresentCollect";

    /// <summary>
    /// Alpha written into the random replacement colour; the particle burst uses the same colour at
    /// full alpha.
    /// </summary>
    [SerializeField]
    private float collectedVisibility = 0.2f;
    
    private GUIDComponent guidComponent;
    private PlayerVisibilityMaterialRenderer playerVisibility;
    private MeshRenderer meshRenderer;
    private MaterialPropertyBlock propertyBlock;
    
    protected override void Awake()
    {
        base.Awake();

        meshRenderer = GetComponentInChildren<MeshRenderer>();
        guidComponent = GetComponent<GUIDComponent>();
        playerVisibility = GetComponent<PlayerVisibilityMaterialRenderer>();

        if (guidComponent)
        {
            guidComponent.onPreGUIDChanged += OnPreGUIDChanged;
            guidComponent.onPostGUIDChanged += OnPostGUIDChanged;
        }

        // The block must exist before RndColour runs, because SetColour does nothing without it.
        propertyBlock = new MaterialPropertyBlock();
        RndColour();
    }

    /// <summary>
    /// Editor Reset hook: puts a newly added present on the OnlyRagdoll layer.
    /// </summary>
    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("OnlyRagdoll");
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PRESENT_UNLOCKED = networkObject.RegisterRPC(ClientPresentUnlocked);
        RPC_SERVER_PRESENT_UNLOCKED = networkObject.RegisterRPC(ServerPresentUnlocked);
        
        RPC_CLIENT_PRESENT_LOCKED = networkObject.RegisterRPC(ClientPresentLocked);
        RPC_SERVER_PRESENT_LOCKED = networkObject.RegisterRPC(ServerPresentLocked);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (!bCodeHandledGenerateid && PresentManager.Instance)
        {
            PresentManager.Instance.Assign(this);
        }
    }

    public void RndColour()
    {
        // Any hue, full saturation, and brightness between 0.7 and 1.
        Color newColor = UnityEngine.Random.ColorHSV(0f, 1f, 1f, 1f, 0.7f, 1f);
        newColor.a = collectedVisibility;
        SetColour(newColor);
    }

    private void SetColour(Color color)
    {
        if (propertyBlock != null)
        {
            propertyBlock.SetColor(Property_ReplaceColourId, color);
            ApplyMaterialProperty();
        }
    }

    private Color GetColor()
    {
        Color color = Color.white;
        if (propertyBlock != null)
        {
            color = propertyBlock.GetColor(Property_ReplaceColourId);
        }

        return color;
    }

    private void ApplyMaterialProperty()
    {
        if (propertyBlock != null && meshRenderer)
        {
            meshRenderer.SetPropertyBlock(propertyBlock);
        }
    }

    /// <summary>
    /// Client-side report: asks the server to record an unlock for this controller without granting
    /// rewards (see ServerPresentUnlocked).
    /// </summary>
    public void ClientUnlocked(PlayerController playerController)
    {
        if (playerController == null || networkObject == null)
        {
            return;
        }
        
        // Sends the controller's network id, which the server turns back into a controller with
        // GetPlayerControllerByNetworkID.
        networkObject.SendRPC(RPC_SERVER_PRESENT_UNLOCKED, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }

    public void ClientLocked(PlayerController playerController)
    {
        if (playerController == null || networkObject == null)
        {
            return;
        }
        
        networkObject.SendRPC(RPC_SERVER_PRESENT_LOCKED, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }

    public void UnlockPresent(PlayerController playerController)
    {
        UnlockPresent_Internal(playerController);
    }

    /// <summary>
    /// Acts only on the server and once per controller; a duplicate call, or a call on a client,
    /// returns with no effect. A true bAlreadyUnlocked skips rewards and is forwarded, so the
    /// owner's client skips the unlock effects too.
    /// </summary>
    private void UnlockPresent_Internal(PlayerController playerController, bool bAlreadyUnlocked = false)
    {
        if (playerController == null)
        {
            return;
        }
        
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (controllersUnlocked.Contains(playerController))
        {
            return;
        }
        
        controllersUnlocked.Add(playerController);
        if (!bAlreadyUnlocked)
        {
            UnlockPresent_Rewards(playerController);
        }

        // Sent only to the controller's owner, carrying its network id and the already-unlocked
        // flag.
        networkObject.SendRPC(RPC_CLIENT_PRESENT_UNLOCKED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), bAlreadyUnlocked);
    }

    public void LockPresent(PlayerController playerController)
    {
        LockPresent_Internal(playerController);
    }

    private void LockPresent_Internal(PlayerController playerController)
    {
        if (playerController == null)
        {
            return;
        }
        
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Removing a controller that is not in the list changes nothing, but the owner is still
        // sent the lock RPC.
        controllersUnlocked.Remove(playerController);

        networkObject.SendRPC(RPC_CLIENT_PRESENT_LOCKED, playerController.networkObject.GetOwner(),
            playerController.networkObject.GetNetworkID());
    }
    
    private void UnlockPresent_Rewards(PlayerController playerController)
    {
        if (rewards == null)
        {
            return;
        }

        // Each reward receives a one-element array holding just this controller; null entries in
        // rewards are skipped.
        PlayerController[] rewardsControllers = new PlayerController[] { playerController };
        foreach (RewardData reward in rewards)
        {
            if (reward == null)
            {
                continue;
            }
            
            reward.Reward(rewardsControllers);
        }
    }

    /// <summary>
    /// Runs on every peer, but UnlockPresent_Internal acts only on the server.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        PlayerBody playerBody = other.GetComponent<PlayerBody>();
        if (playerBody)
        {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
            if (playerCharacter)
            {
                PlayerController playerController = playerCharacter.GetPlayerController();
                if (playerController)
                {
                    UnlockPresent(playerController);
                }
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (PresentManager.InstanceExists)
        {
            PresentManager.Instance.Unassign(this);
        }
    }

    /// <summary>
    /// Unregisters under the old GUID before it changes; OnPostGUIDChanged registers again
    /// afterwards, so the manager's entry follows the new GUID.
    /// </summary>
    private void OnPreGUIDChanged(GUIDComponent guidComponent)
    {
        if (PresentManager.InstanceExists)
        {
            PresentManager.Instance.Unassign(this);
        }
    }

    private void OnPostGUIDChanged(GUIDComponent guidComponent)
    {
        if (PresentManager.Instance)
        {
            PresentManager.Instance.Assign(this);
        }
    }

    /// <summary>
    /// Tells the controller's unlocker the present is locked again and calls Show for that
    /// controller without the collected material.
    /// </summary>
    private void ClientPresentLocked(HawkNetReader reader, HawkRPCInfo info)
    {
        uint controllerNetworkId = reader.ReadUInt32();
        PlayerController localController = GameInstance.Instance.GetPlayerControllerByNetworkID(controllerNetworkId);
        if (localController)
        {
            PlayerControllerUnlocker unlocker = localController.GetPlayerControllerUnlocker();
            if (unlocker)
            {
                unlocker.LockPresent(this);
            }

            if (playerVisibility)
            {
                playerVisibility.Show(localController);
            }
        }
    }

    private void ClientPresentUnlocked(HawkNetReader reader, HawkRPCInfo info)
    {
        uint controllerNetworkId = reader.ReadUInt32();
        bool bAlreadyUnlocked = reader.ReadBoolean();
        
        PlayerController localController = GameInstance.Instance.GetPlayerControllerByNetworkID(controllerNetworkId);
        if (localController != null)
        {
            // Acts only for the local controller, and only when the RPC came from the host.
            if (localController.IsLocal() && info.sender.IsHost)
            {
                // An already-unlocked report skips the unlocker call, the particles and the sound;
                // only the collected material below is applied.
                if (!bAlreadyUnlocked)
                {
                    PlayerControllerUnlocker unlocker = localController.GetPlayerControllerUnlocker();
                    if (unlocker)
                    {
                        unlocker.UnlockPresent(this);
                    }

                    GameplayCamera gameplayCamera = localController.GetGameplayCamera();
                    if (gameplayCamera)
                    {

                        if (!particleTransform)
                        {
                            // Falls back to the present's own transform and keeps it for later
                            // bursts.
                            particleTransform = transform;
                        }

                        if (collectionParticlePrefab)
                        {
                            // Takes a particle instance for this prefab from the ParticleManager
                            // pool.
                            BaseParticle particle = ParticleManager.Instance.Pop(collectionParticlePrefab);

                            ParticleSystem[] particles = particle.GetParticleSystems();
                            Color color = GetColor();
                            color.a = 1f;
                            //ignore the first particle. It's an emission particle that shouldn't change colour
                            for (int i = 1; i < particles.Length; i++)
                            {
                                // MainModule is a handle, so setting startColor on this copy
                                // changes the particle system itself.
                                ParticleSystem.MainModule main = particles[i].main;
                                main.startColor = color;
                            }
                            
                            // Placed and scaled to match particleTransform, and put on the local
                            // gameplay camera's layer.
                            particle.transform.SetPositionAndRotation(particleTransform.position, particleTransform.rotation);
                            particle.transform.localScale = particleTransform.lossyScale;
                            particle.gameObject.layer = gameplayCamera.gameObject.layer;
                            
                            particle.Play();

                            ParticleManager.Instance.Push(collectionParticlePrefab, particle);
                        }

                    }
                    
                    RuntimeManager.PlayOneShot(presentUnlockSound, transform.position);
                }

                if (playerVisibility)
                {
                    // Applies the collected material for this controller on both fresh and
                    // already-unlocked reports.
                    playerVisibility.Show(collectedMaterial, localController);
                }
            }
        }        
    }

    /// <summary>
    /// Rejects reports unless the sender owns the named controller, so a client can unlock only for
    /// its own player; rewards are not granted on this path.
    /// </summary>
    private void ServerPresentUnlocked(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }
        
        uint controllerNetworkId = reader.ReadUInt32();
        
        PlayerController controller = GameInstance.Instance.GetPlayerControllerByNetworkID(controllerNetworkId);
        if (controller != null)
        {
            if (controller.networkObject.GetOwner() == info.sender)
            {
                UnlockPresent_Internal(controller, true);
            }
        }
    }

    /// <summary>
    /// Uses the same owner check as ServerPresentUnlocked before removing the controller.
    /// </summary>
    private void ServerPresentLocked(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }
        
        uint controllerNetworkId = reader.ReadUInt32();
        PlayerController controller = GameInstance.Instance.GetPlayerControllerByNetworkID(controllerNetworkId);
        if (controller != null)
        {
            if (controller.networkObject.GetOwner() == info.sender)
            {
                LockPresent_Internal(controller);
            }
        }
    }
    
    /// <summary>
    /// Fetches the component on demand if the cached field is empty.
    /// </summary>
    public GUIDComponent GetGUIDComponent()
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        return guidComponent;
    }

    /// <summary>
    /// Returns Guid.Empty when no GUIDComponent is found.
    /// </summary>
    public Guid GetGUID()
    {
        GUIDComponent guidComponent = GetGUIDComponent();
        if (guidComponent)
        {
            return guidComponent.GetGUID();
        }

        return Guid.Empty;
    }

    public string GetGUIDString()
    {
        GUIDComponent guidComponent = GetGUIDComponent();
        if (guidComponent)
        {
            return guidComponent.GetGUIDString();
        }

        return "";
    }

    public void SetRewards(RewardData[] rewards)
    {
        this.rewards = rewards;
    }

    /// <summary>
    /// A single present counts as one for IPresentCount.
    /// </summary>
    public int GetPresentCount()
    {
        return 1;
    }

    /// <summary>
    /// Appends to the caller's list without clearing it.
    /// </summary>
    public void GetPresentGUIDs(List<string> guids)
    {
        guids.Add(GetGUIDString());
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
