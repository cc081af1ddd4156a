/*
 * Moves a grabbable handle along a straight line between two transforms and back again. Setup
 * places the handle at the start and gives it a rigidbody and a ConfigurableJoint that is free
 * only along its local z axis. The server then drives the joint's targetPosition each FixedUpdate.
 * A grab ragdolls the grabbing player and everyone linked to them by grabs, and that player count
 * divides the acceleration; the handle speeds up, slows within 100 units of the end, then retracts
 * to the start and stops. SetZiplineMoving toggles the component and the sound, and on the server
 * it sends an RPC that repeats the state on clients.
 */
using System.Collections.Generic;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// A zipline is an object on a line that moves when players grab onto it, to make players move too.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class ZipLine : MonoBehaviour, IHandJointOverride
{
    /// <summary>
    /// Speeds are in units per second and accelerations in units per second squared, before
    /// division by the rider count.
    /// </summary>
    private const float ZipLineSpeedMax = 40f;
    private const float ZipLineSpeedMin = 5f;
    private const float ZipLineAccleration = 5f;

    private const float ZipLineRetractSpeedMax = 40f;
    private const float ZipLineRetractAccleration = 5f;
    private const float ZipLineSlowDownDistance = 100f;
    
    private byte RPC_CLIENT_ZIPLINE_STATE;

    [SerializeField] private Transform startOfLine = default;
    [SerializeField] private Transform endOfLine = default;
    [SerializeField] private Transform ziplineHandle = default;
    [SerializeField] private Material colorMaterial = default;
    
    [SerializeField, EventRef] private string zipLineSound = "event:/Objects/Objects_ZipLine";

    private Rigidbody zipLineMoverRigidbody;
    private ConfigurableJoint moverJoint;

    private bool bZipLineMoving;
    private bool bRetracting;
    
    /// <summary>
    /// Size of the grabbing chain found on the last grab; clamped to at least 1 before it is used
    /// as a divisor.
    /// </summary>
    private int playersCount;
    
    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;
    private float zipSpeed;
    /// <summary>
    /// Joint target for the end of the line; a target of zero is the start.
    /// </summary>
    private Vector3 moverEndPosition;

    private EventInstance zipLineSoundEvent;

    private void Awake()
    {
        networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            // The callbacks are wired in Awake, before the network object exists; the RPC id and
            // the networkObject reference become valid only after they fire.
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
        
        SetupZipLine();
        DevSpawnFakeLine();
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_ZIPLINE_STATE = networkObject.RegisterRPC(ClientZiplineState);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        // Disabled until a grab or the server's RPC sets the zipline moving, so FixedUpdate does
        // not run while idle.
        enabled = false;
    }

    private void SetupZipLine()
    {
        if (startOfLine && ziplineHandle)
        {
            ziplineHandle.transform.position = startOfLine.transform.position;
            // Facing the end makes the line run along the handle's local z axis, the only axis the
            // joint leaves free.
            ziplineHandle.transform.LookAt(endOfLine);

            zipLineMoverRigidbody = ziplineHandle.GetComponent<Rigidbody>();
            if (!zipLineMoverRigidbody)
            {
                zipLineMoverRigidbody = ziplineHandle.gameObject.AddComponent<Rigidbody>();
            }

            if (zipLineMoverRigidbody)
            {
                zipLineMoverRigidbody.isKinematic = false;
                zipLineMoverRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                moverJoint = zipLineMoverRigidbody.gameObject.AddComponent<ConfigurableJoint>();
            }

            if (moverJoint)
            {
                moverJoint.xMotion = ConfigurableJointMotion.Locked;
                moverJoint.yMotion = ConfigurableJointMotion.Locked;
                moverJoint.zMotion = ConfigurableJointMotion.Free;
                moverJoint.angularXMotion = ConfigurableJointMotion.Locked;
                moverJoint.angularYMotion = ConfigurableJointMotion.Locked;
                moverJoint.angularZMotion = ConfigurableJointMotion.Locked;
                moverJoint.projectionMode = JointProjectionMode.PositionAndRotation;

                JointDrive drive = moverJoint.zDrive;
                // A very stiff spring keeps the handle close to targetPosition, so the target path
                // set each tick is in effect the handle's motion.
                drive.positionSpring = 1000000f;
                moverJoint.zDrive = drive;
                moverJoint.xDrive = drive;
                moverJoint.yDrive = drive;

                // The line vector in the handle's local space, negated to match the sign
                // ConfigurableJoint applies to targetPosition. With ends 60 units apart along the
                // handle's facing, this gives (0, 0, -60).
                moverEndPosition = -zipLineMoverRigidbody.transform.InverseTransformVector(endOfLine.position - startOfLine.position);
            }
        }

        if (ziplineHandle && zipLineMoverRigidbody)
        {
            ziplineHandle.transform.parent = zipLineMoverRigidbody.transform;
            // The grab component is added at runtime, so its grab and release events are hooked
            // here.
            GrabInteract grabInteract = ziplineHandle.gameObject.AddComponent<GrabInteract>();
            if (grabInteract)
            {
                grabInteract.onPlayerArmGrab += OnPlayerArmGrab;
                grabInteract.onPlayerArmRelease += OnPlayerArmRelease;
            }
        }
    }

    private void FixedUpdate()
    {
        // Only the server simulates; clients only follow the moving state sent by RPC.
        if (!WobblyNetworkManager.Instance.IsServer())
        {
            return;
        }

        SimulateZipLineMovement();
    }

    private void SimulateZipLineMovement()
    {
        if (!bZipLineMoving)
        {
            return;
        }

        if (!moverJoint)
        {
            return;
        }

        if (!startOfLine || !endOfLine)
        {
            return;
        }

        Vector3 targetPos = moverJoint.targetPosition;

        int MaxAllowedPlayerCount = GameInstance.GetMaxAllowedPlayers();
        // Clamped to at least 1 so the divisions below never divide by zero.
        playersCount = Mathf.Clamp(playersCount, 1, MaxAllowedPlayerCount);

        if (!bRetracting)
        {
            targetPos = Vector3.MoveTowards(targetPos, moverEndPosition, Time.fixedDeltaTime * zipSpeed);

            float distanceToEnd = Vector3.Distance(targetPos, moverEndPosition);
            // While more than 100 units from the end, speed grows by 5/players per second, for
            // example 2.5 with two riders. Within 100 units, speed is capped at distance/100 times
            // 40 and kept at 5 or more. At 50 units the cap is 20; at 10 units it would be 4,
            // which is lifted to 5.
            if (distanceToEnd > ZipLineSlowDownDistance)
            {
                zipSpeed += Time.fixedDeltaTime * (ZipLineAccleration / ((float)playersCount));
            }
            else
            {
                zipSpeed = Mathf.Clamp((distanceToEnd / ZipLineSlowDownDistance) * ZipLineRetractSpeedMax, 0, zipSpeed);
                zipSpeed = Mathf.Clamp(zipSpeed, ZipLineSpeedMin, zipSpeed);
            }

            zipSpeed = Mathf.Clamp(zipSpeed, 0, ZipLineSpeedMax);
            // Arriving within 0.5 units of the end switches to retracting, starting from zero
            // speed.
            if (distanceToEnd <= 0.5f)
            {
                bRetracting = true;
                zipSpeed = 0f;
            }
        }
        else
        {
            // Retracting accelerates the same way up to 40 toward the zero target at the start.
            // Within 0.5 units of the start, the zipline stops and its state resets.
            zipSpeed += Time.fixedDeltaTime * (ZipLineRetractAccleration / ((float)playersCount));
            zipSpeed = Mathf.Clamp(zipSpeed, 0, ZipLineRetractSpeedMax);

            targetPos = Vector3.MoveTowards(targetPos, Vector3.zero, Time.fixedDeltaTime * zipSpeed);
            if (Vector3.Distance(targetPos, Vector3.zero) <= 0.5f)
            {
                bRetracting = false;
                SetZiplineMoving(false);
                zipSpeed = 0f;
            }
        }

        // Written back every tick; the joint spring then pulls the handle to it.
        moverJoint.targetPosition = targetPos;
    }

    private void OnPlayerArmGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        // Every grab, including one during a ride, restarts the speed from zero and recounts the
        // riders; SetZiplineMoving ignores the call if the zipline is already moving.
        zipSpeed = 0f;
        SetZiplineMoving(true);
        
        List<PlayerCharacter> handled = new List<PlayerCharacter>();
        OnPlayersArmGrabRecursive(handled, playerCharacter);
        
        playersCount = handled.Count;
    }

    private void OnPlayerArmRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
    }

    /// <summary>
    /// Depth-first walk over connected players: those grabbing this player and those held by either
    /// of its hands. The handled list breaks cycles, so two players holding each other are each
    /// visited once. Every visited player is ragdolled.
    /// </summary>
    private void OnPlayersArmGrabRecursive(List<PlayerCharacter> handled, PlayerCharacter playerCharacter)
    {
        if (handled.Contains(playerCharacter))
        {
            return;
        }

        handled.Add(playerCharacter);

        if (playerCharacter)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Ragdoll();
            }

            PlayerBody playerBody = playerCharacter.GetPlayerBody();
            if (playerBody)
            {
                var playersGrabbingYou = playerBody.GetPlayersGrabbingYou();
                foreach (PlayerCharacter grabbingPlayer in playersGrabbingYou)
                {
                    OnPlayersArmGrabRecursive(handled, grabbingPlayer);
                }

                RagdollHandJoint leftHand = playerBody.GetLeftHand();
                if (leftHand)
                {
                    PlayerBody leftGrab = leftHand.GetGrabbingPlayer();
                    if (leftGrab)
                    {
                        OnPlayersArmGrabRecursive(handled, leftGrab.GetPlayerCharacter());
                    }
                }

                RagdollHandJoint rightHand = playerBody.GetRightHand();
                if (rightHand)
                {
                    PlayerBody rightGrab = rightHand.GetGrabbingPlayer();
                    if (rightGrab)
                    {
                        OnPlayersArmGrabRecursive(handled, rightGrab.GetPlayerCharacter());
                    }
                }
            }
        }
    }

    private void DevSpawnFakeLine()
    {
        if (!startOfLine || !endOfLine)
        {
            return;
        }

        // Builds the visual line from a unit cube stretched to the line's length and rotated so
        // its local z runs from start to end. For example, ends 20 apart give a 0.1 by 0.1 by 20
        // box at the midpoint. Its collider is removed so it blocks nothing, and it casts no
        // shadows.
        GameObject lineObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        if (lineObject)
        {
            Renderer lineRenderer = lineObject.GetComponent<Renderer>();
            if (lineRenderer)
            {
                lineRenderer.sharedMaterial = colorMaterial;
                lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            Collider lineCollider = lineObject.GetComponent<Collider>();
            if (lineCollider)
            {
                Destroy(lineCollider);
                lineCollider = null;
            }

            lineObject.transform.parent = transform;
            lineObject.transform.position = (startOfLine.position + endOfLine.position) / 2f;

            float lineLength = Vector3.Distance(startOfLine.position, endOfLine.position);
            Vector3 lineLocalScale = new Vector3(0.1f, 0.1f, lineLength * 1f);
            lineObject.transform.localScale = lineLocalScale;

            Vector3 line = endOfLine.position - startOfLine.position;
            lineObject.transform.rotation = Quaternion.LookRotation(line, Vector3.up);
        }
    }

    private void OnDestroy()
    {
        // Stops any sound still playing when the object is destroyed.
        if (zipLineSoundEvent.isValid())
        {
            zipLineSoundEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            zipLineSoundEvent.release();
        }
    }

    private void ClientZiplineState(HawkNetReader reader, HawkRPCInfo info)
    {
        // Clients apply the server's state through the same path; their networkObject is not the
        // server, so they do not send it again.
        bool bZipLineMoving = reader.ReadBoolean();
        SetZiplineMoving(bZipLineMoving);
    }

    private void SetZiplineMoving(bool bZipLineMoving)
    {
        // Repeated calls with the same state do nothing, so the sound and the RPC fire only on
        // changes.
        if (this.bZipLineMoving == bZipLineMoving)
        {
            return;
        }

        this.bZipLineMoving = bZipLineMoving;
        // Enables FixedUpdate only while moving.
        enabled = bZipLineMoving;
        
        if (bZipLineMoving)
        {
            zipLineSoundEvent = RuntimeManager.CreateInstance(zipLineSound);
            if (zipLineSoundEvent.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(zipLineSoundEvent, zipLineMoverRigidbody.transform, zipLineMoverRigidbody);
                zipLineSoundEvent.start();
            }
        }
        else
        {
            if (zipLineSoundEvent.isValid())
            {
                // The cue lets the event move past its sustain point before the handle is
                // released. clearHandle makes isValid false, so OnDestroy and later stops skip it.
                zipLineSoundEvent.triggerCue();
                zipLineSoundEvent.release();
                zipLineSoundEvent.clearHandle();
            }
        }
        
        // Only the server tells us about the new state.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ZIPLINE_STATE, true, RPCRecievers.All, bZipLineMoving);
        }
    }
    
    /// <summary>
    /// Returns true for every query.
    /// </summary>
    public bool IsPlayerNonMoveable() => true;
}
