/*
 * Arms a barrel when it touches a surface in explodeMask while nobody holds it, fades its colour
 * towards explodeBarrelColor over two seconds, and then has the server explode it and destroy it.
 * The server decides arming and explosion and broadcasts both by RPC. Every peer runs the same
 * timer locally to drive the colour fade. Grabbing an armed barrel disarms it, and its colour then
 * fades back at the same rate. Networking hooks come from the DynamicObject callbacks registered
 * in Awake.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(PropColour))]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(GrabStat))]
public class ToxicBarrel : MonoBehaviour
{
    private const float RadiusCollider = 0.5f;
    private const float ExplodeTime = 2f;
    private const float ArmGroundCheck = 0.10f;

    private byte RPC_CLIENT_EXPLODE;
    private byte RPC_CLIENT_ARM;

    [SerializeField] private LayerMask explodeMask;
    [SerializeField] private ToxicWasteParticle particle;

    [SerializeField] private Color explodeBarrelColor;

    private DynamicObject dynamicObject;
    private HawkNetworkObject networkObject;
    private WorldDynamicObject worldDynamicObject;
    private GrabStat grabStat;
    private PropColour propColour;
    private LayerMask defuseMask;

    //Typically 0 to 2
    private float armedTime = 0f;
    private bool bArmed = false;
    private bool bColourChanging = false;
    private float groundCheckTime = 0f;

    void Awake()
    {
        dynamicObject = GetComponent<DynamicObject>();
        if (dynamicObject)
        {
            dynamicObject.networkStart.AddCallback(NetworkStart);
            dynamicObject.registerRPCs.AddCallback(RegisterRPCs);
        }

        grabStat = GetComponent<GrabStat>();

        defuseMask = explodeMask;
        defuseMask |= (1 << LayerMask.NameToLayer("Ragdoll"));
        defuseMask |= (1 << LayerMask.NameToLayer("OnlyRagdoll"));

        defuseMask = ~defuseMask;

        worldDynamicObject = GetComponent<WorldDynamicObject>();
        propColour = GetComponent<PropColour>();

        if (grabStat)
        {
            grabStat.onLastRelease += OnLastGrabRelease;
        }
    }

    private void OnLastGrabRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Contacts are checked again on release because a barrel dropped while already touching a
        // surface gets no new OnCollisionEnter; the sphere has a radius of 0.5.
        Collider[] colliders = Physics.OverlapSphere(transform.position, RadiusCollider, explodeMask);
        foreach (Collider collider in colliders)
        {
            CheckCollider(collider);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_EXPLODE = networkObject.RegisterRPC(ClientExplode);
        RPC_CLIENT_ARM = networkObject.RegisterRPC(ClientArm);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    void Update()
    {
        if (networkObject == null)
        {
            return;
        }

        if (bColourChanging && propColour)
        {
            // armedTime divided by ExplodeTime gives the blend, so after one second armed the
            // colour is halfway between the default colour and the explode colour.
            propColour.SetPrimaryColour(Color.Lerp(propColour.GetDefaultPrimaryColor(), explodeBarrelColor, armedTime / ExplodeTime), false);
        }

        if (bArmed)
        {
            if (bColourChanging)
            {
                // The timer stops advancing once bColourChanging is cleared at ExplodeTime, which
                // holds armedTime at or just past two seconds.
                armedTime += Time.deltaTime;
            }

            if (networkObject.IsServer())
            {
                if (armedTime >= ExplodeTime)
                {
                    Explode();
                }

                // Every 0.1 seconds the server checks whether a player is holding the barrel and
                // disarms it if so.
                if (Time.time - groundCheckTime >= ArmGroundCheck)
                {
                    groundCheckTime = Time.time;

                    if (grabStat)
                    {
                        if (grabStat.IsPlayersGrabbing())
                        {
                            ServerSetArmed(false);
                        }
                    }
                }
            }

            if (armedTime >= ExplodeTime)
            {
                bColourChanging = false;
            }
        }
        else
        {
            if (bColourChanging)
            {
                // Disarming runs the timer backwards from its current value, so re-arming part way
                // through resumes from there: a barrel disarmed at 1.5 seconds and re-armed 0.5
                // seconds later explodes one second after that.
                armedTime -= Time.deltaTime;
                if (armedTime <= 0)
                {
                    bColourChanging = false;
                }
            }
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        CheckCollider(collision.collider);
    }

    private void CheckCollider(Collider collider)
    {
        bool bExcludedCollider = false;

        int layerMask = 1 << collider.gameObject.layer;

        // Conveyor platforms and other barrels never trigger arming, even when their layer is in
        // explodeMask.
        bExcludedCollider |= collider.gameObject.GetComponentElseParent<ConveyorBeltPlatform>();
        bExcludedCollider |= collider.gameObject.GetComponentElseParent<ToxicBarrel>();

        if (bExcludedCollider)
        {
            return;
        }

        if ((layerMask & explodeMask) == 0)
        {
            return;
        }

        if (bArmed)
        {
            return;
        }

        // A barrel without a GrabStat is never armed.
        if (!grabStat || grabStat.IsPlayersGrabbing())
        {
            return;
        }

        ServerSetArmed(true);
    }

    private void Explode()
    {
        if (networkObject == null)
        {
            return;
        }

        // Clearing bArmed stops Update from calling Explode again while the delayed destroy is
        // pending.
        bArmed = false;

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_EXPLODE, RPCRecievers.All);
            // The server also receives the explode RPC, so the barrel is hidden on every peer
            // before this delayed destroy takes effect.
            networkObject.Destroy(1f);
        }
    }

    private void Explode_Internal()
    {
        if (particle)
        {
            particle.PlayAndDestroy();
        }

        gameObject.SetActive(false);
    }

    private void ServerSetArmed(bool bArmed)
    {
        if (this.bArmed == bArmed)
        {
            return;
        }

        // This check comes before the server check, so it runs on whichever peer calls it, and it
        // returns without arming the barrel.
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
            return;
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ARM, RPCRecievers.All, bArmed);
        } 
    }

    private void ClientExplode(HawkNetReader reader, HawkRPCInfo info)
    {
        Explode_Internal();
    }

    private void ClientArm(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bArmed = reader.ReadBoolean();
        // Repeated states are ignored, so a duplicate RPC does not restart the colour change.
        if (bArmed == this.bArmed)
        {
            return;
        }

        this.bArmed = bArmed;
        bColourChanging = true;
    }
}
