/*
 * Turns a grabbable physics prop into a hand-held thruster that pushes itself while held and
 * explodes when its fuel runs out. Awake leaves the component disabled, so FixedUpdate only runs
 * between a grab and the last release. The first grab also runs the one-time Setup, which caches
 * components, fills the fuel and builds the joint drives. Grab and release switch the joint
 * between a stiff slerp drive and an empty one, and start or stop the spray effect, which the
 * server mirrors to peers by RPC. On the server, held time drains fuelLeft; when it runs out, the
 * server sends the destroy RPC and destroys the network object.
 */
using HawkNetworking;
using UnityEngine;
using System.Collections.Generic;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(Rigidbody))]
public class FireExtinguisher : MonoBehaviour, IGrabInteract
{
    /// <summary>
    /// Size of the thrust applied each physics step, before it is scaled by how upright the prop
    /// is.
    /// </summary>
    [SerializeField]
    private float extinguisherForce = 400f;
    /// <summary>
    /// Seconds of held time before the extinguisher destroys itself; Setup copies this into
    /// fuelLeft.
    /// </summary>
    [SerializeField]
    private float fuelTime = 15f;

    /// <summary>
    /// RPC ids assigned in RegisterRPCs; they are only meaningful after the network object has
    /// registered them.
    /// </summary>
    private byte RPC_CLIENT_SET_EXTINGUISHER;
    private byte RPC_CLIENT_DESTROY_PARTICLE;

    [SerializeField]
    private BaseParticle ps_Extinguisher;

    [SerializeField]
    private Transform centerOfMass;

    [SerializeField]
    private ExplosionParticle explosion;

    private DynamicObject dynamicObject;
    private HawkNetworkObject networkObject;
    private Rigidbody rigidbody;
    private ConfigurableJoint configurableJoint;
    private WorldDynamicObject worldDynamicObject;
    /// <summary>
    /// Hands currently holding the prop; the joint drive and the enabled state follow whether this
    /// list is empty.
    /// </summary>
    private List<RagdollHandJoint> currentGrabbers = new List<RagdollHandJoint>();

    private JointDrive activeDrive;
    private JointDrive nonActiveDrive;

    private float fuelLeft;
    private bool bDestroy;
    private bool bSetup;
    /// <summary>
    /// Whether the spray is on locally, so repeated Play or Stop calls do nothing, including a
    /// SetExtinguisher RPC that repeats the current state.
    /// </summary>
    private bool bPlayingParticle;

    void Awake()
    {
        dynamicObject = GetComponent<DynamicObject>();
        dynamicObject.networkStart.AddCallback(NetworkStart);
        dynamicObject.registerRPCs.AddCallback(RegisterRPCs);

        // Stays disabled until grabbed, so FixedUpdate neither thrusts nor burns fuel while the
        // prop lies in the world.
        this.enabled = false;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_EXTINGUISHER = networkObject.RegisterRPC(ClientSetExtinguisher);
        RPC_CLIENT_DESTROY_PARTICLE = networkObject.RegisterRPC(ClientDestroyParticle);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    /// <summary>
    /// Runs once, on the first grab, guarded by bSetup; the fuel is therefore filled at first
    /// pickup, not at spawn.
    /// </summary>
    private void Setup()
    {
        if (bSetup)
        {
            return;
        }

        bSetup = true;
        configurableJoint = GetComponent<ConfigurableJoint>();

        fuelLeft = fuelTime;

        rigidbody = GetComponent<Rigidbody>();
        if (rigidbody && centerOfMass)
        {
            rigidbody.centerOfMass = centerOfMass.localPosition;
        }

        worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        if (configurableJoint != null)
        {
            configurableJoint.axis = Vector3.up;
            configurableJoint.secondaryAxis = Vector3.forward;
            configurableJoint.rotationDriveMode = RotationDriveMode.Slerp;

            // Held drive: unlimited force and a stiff spring with light damping pull the body
            // towards the target rotation set below.
            activeDrive = new JointDrive();
            activeDrive.maximumForce = float.PositiveInfinity;
            activeDrive.positionSpring = 1000f;
            activeDrive.positionDamper = 10f;

            // A default JointDrive has zero spring and damper, so the released prop rotates
            // freely.
            nonActiveDrive = new JointDrive();

            configurableJoint.slerpDrive = nonActiveDrive;
            configurableJoint.configuredInWorldSpace = true;

            configurableJoint.SetTargetRotation(Quaternion.identity, transform.rotation);
        }
    }

    void FixedUpdate()
    {
        // networkObject is only set by NetworkStart; until then no thrust or fuel logic runs.
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // Uprightness scales the thrust. Upright gives a dot of 1 and the full 400. On its
            // side the dot is 0, clamped to 0.5, giving 200. Upside down also clamps to 0.5, so
            // thrust never falls below half.
            float dotToRise = Mathf.Clamp(Vector3.Dot(Vector3.up, transform.up), 0.5f, 1f);
            rigidbody.AddForceAtPosition(centerOfMass.up * dotToRise * extinguisherForce, centerOfMass.position);

            // Fuel only drains while the component is enabled, that is, while at least one hand
            // holds the prop.
            fuelLeft -= Time.fixedDeltaTime;
            // bDestroy ensures the destroy RPC and Destroy are sent only once.
            if (fuelLeft <= 0f && !bDestroy)
            {
                bDestroy = true;
                fuelLeft = float.MaxValue; // Just in case the object is stubborn and doesn't want to get destroyed

                networkObject.SendRPC(RPC_CLIENT_DESTROY_PARTICLE, true, RPCRecievers.TargetClientAndAllPlayerCharacters);

                networkObject.Destroy(1f);
            }
        }
    }

    /// <summary>
    /// Hides the prop and plays the explosion; the activeSelf check makes a second call do nothing.
    /// </summary>
    private void DestoryParticle()
    {
        if (!gameObject.activeSelf)
        {
            return;
        }

        explosion.PlayAndDestroy();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Passes the remaining fuel to the object that replaces this one, so the swapped-in copy keeps
    /// burning from the same amount.
    /// </summary>
    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
        if (networkBehaviour)
        {
            FireExtinguisher fireExtinguisher = networkBehaviour.GetComponent<FireExtinguisher>();
            if (fireExtinguisher)
            {
                fireExtinguisher.fuelLeft = fuelLeft;
            }
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        Setup();

        currentGrabbers.Add(handJoint);
        // Only the first hand switches on the stiff drive; a second hand is just added to the
        // list.
        if (currentGrabbers.Count == 1 && configurableJoint)
        {
            configurableJoint.slerpDrive = activeDrive;
        }

        // Grabbing the original world object forces it to be replaced before it is used.
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
        }

        this.enabled = true;
        PlayExtinguisher();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        currentGrabbers.Remove(handJoint);
        if (currentGrabbers.Count == 0 && configurableJoint)
        {
            configurableJoint.slerpDrive = nonActiveDrive;
        }

        // The component stays enabled while any hand remains; the spray stops only with the last
        // release.
        this.enabled = currentGrabbers.Count > 0;
        if (!this.enabled)
        {
            StopExtinguisher();
        }
    }

    #region RPC
    /// <summary>
    /// Starts the spray locally; on the server it also tells peers. Needs networkObject to have
    /// been set by NetworkStart.
    /// </summary>
    private void PlayExtinguisher()
    {
        if (bPlayingParticle)
        {
            return;
        }

        bPlayingParticle = true;
        if (ps_Extinguisher)
        {
            ps_Extinguisher.Play();
        }

        if (networkObject.IsServer())
        {
            ServerSetExtinguisher(true);
        }
    }

    private void StopExtinguisher()
    {
        if (!bPlayingParticle)
        {
            return;
        }

        bPlayingParticle = false;
        if (ps_Extinguisher)
        {
            ps_Extinguisher.Stop();
        }

        if (networkObject.IsServer())
        {
            ServerSetExtinguisher(false);
        }
    }

    /// <summary>
    /// Sends the on/off flag as the RPC's only payload, which ClientSetExtinguisher reads back as a
    /// single boolean.
    /// </summary>
    private void ServerSetExtinguisher(bool bIsOn)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_EXTINGUISHER, true, RPCRecievers.All, bIsOn);
    }

    private void ClientDestroyParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        DestoryParticle();
    }

    private void ClientSetExtinguisher(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            PlayExtinguisher();
        }
        else
        {
            StopExtinguisher();
        }
    }
    #endregion

    public bool IsGrabable()
    {
        return true;
    }
}
