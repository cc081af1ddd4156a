/*
 * Drives a cutting blade that slides back and forth between two points while spinning, and turns a
 * button press into a networked cut. The blade position is a value from -1 to 1 that follows a
 * cosine. The driver's owner simulates it, or the server when nobody drives, and it is shared at
 * most about 30 times per second, relayed through the server. The driver's peer judges a cut by
 * how close the value is to 0. The server accepts it only from the driver's owner while no cut is
 * pending and broadcasts it so every peer plays the matching animation. Animation events then end
 * the pending state and, on the server, report a correct cut.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionRecycleMachineCuterBlade : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Minimum seconds between blade position sends.
    /// </summary>
    const float BladeUpdateInterval = 1.0f / 30.0f;

    /// <summary>
    /// Raised only on the server, when the correct-cut animation event fires.
    /// </summary>
    public System.Action onServerCutSuccessfully = null;

    [SerializeField]
    private Vector3 bladeRotationAxis = Vector3.right;
    /// <summary>
    /// Spin in degrees per second, approached at bladeRotationAcceleration degrees per second each
    /// second.
    /// </summary>
    [SerializeField]
    private float bladeRotationSpeed = 1.0f;
    /// <summary>
    /// Radians per second added to the cosine phase; at 1.0, a full sweep from one end to the other
    /// and back takes about 6.3 seconds.
    /// </summary>
    [SerializeField]
    private float bladeSpeed = 1.0f;
    [SerializeField]
    private float bladeRotationAcceleration = 50.0f;

    byte RPC_CLIENT_TURN_SET_ON;
    byte RPC_SERVER_UPDATE_BLADE;
    byte RPC_CLIENT_UPDATE_BLADE;
    byte RPC_SERVER_CUT;
    byte RPC_CLIENT_CUT;

    [SerializeField]
    Transform bladeTranform;
    [SerializeField]
    Transform bladeTranformStart;
    [SerializeField]
    Transform bladeTranformEnd;

    [SerializeField]
    ActionEnterExitInteract actionInteract;

    [SerializeField]
    Animator bladeHolderAnimator;

    PlayerController playerController = null;
    bool bOn = false;
    Coroutine updateBladeCoroutine = null;
    ConstructionRecycleMachineCuterBladeUpdate bladeUpdate = new ConstructionRecycleMachineCuterBladeUpdate();
    /// <summary>
    /// Cosine phase behind bladeUpdate.bladeValue while this peer simulates; it is rebuilt with
    /// Acos when simulation restarts so the blade carries on from where it is.
    /// </summary>
    float bladePosInvCos;
    float clientBladeLastSentTime;

    float currentBladeRotationSpeed = 0.0f;
    /// <summary>
    /// Set when a cut animation starts and cleared by its finish event; while it is set the phase
    /// does not advance.
    /// </summary>
    bool bPendingCut = false;

    float cutFinishedTime;

    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TURN_SET_ON = networkObject.RegisterRPC(ClientTurnSetOn);
        RPC_SERVER_UPDATE_BLADE = networkObject.RegisterRPC(ServerUpdateBlade);
        RPC_CLIENT_UPDATE_BLADE = networkObject.RegisterRPC(ClientUpdateBlade);
        RPC_SERVER_CUT = networkObject.RegisterRPC(ServerCut);
        RPC_CLIENT_CUT = networkObject.RegisterRPC(ClientCut);
    }
    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        actionInteract.onDriverChanged += OnDriverChanged;
    }
    /// <summary>
    /// When the driver leaves, the server takes over simulating, so the phase is rebuilt from the
    /// last value to avoid a jump. Example: a value of 0.5 gives a phase of about 1.05 radians,
    /// whose cosine is 0.5 again.
    /// </summary>
    void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        playerController = currentDriver;
        if (!playerController)
        {
            bladePosInvCos = Mathf.Acos(bladeUpdate.bladeValue);
        }
    }

    /// <summary>
    /// Reached through the redirector at the end of a cut animation; the timestamp keeps
    /// IsPendingCut true for one more second.
    /// </summary>
    public void AnimationEvent_CutFinished()
    {
        bPendingCut = false;
        cutFinishedTime = Time.time;
    }

    /// <summary>
    /// Runs on every peer that plays the animation, but only the server raises the callback, so a
    /// cut is counted once.
    /// </summary>
    public void AnimationEvent_CutCorrect()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            onServerCutSuccessfully?.Invoke();
        }
    }
    public void AnimationEvent_CutWrong()
    {

    }
    /// <summary>
    /// Only the local driver can cut, and correctness is judged here from this peer's blade value:
    /// within 0.11 of the centre counts. Example: 0.1 is correct and -0.2 is wrong.
    /// </summary>
    public void Cut()
    {
        if (playerController && playerController.IsLocal())
        {
            if (networkObject != null)
            {
                bool bCorrectCut = Mathf.Abs(bladeUpdate.bladeValue) <= 0.11f;

                networkObject.SendRPC(RPC_SERVER_CUT, HawkNetworking.RPCRecievers.OwnerOrServer, bCorrectCut);
            }
        }
    }
    /// <summary>
    /// Server-only. Non-owners are told by RPC, and this peer applies the change by calling
    /// OnTurnOn directly.
    /// </summary>
    public void TurnOn()
    {
        if (networkObject == null || networkObject.IsServer() == false) return;
        if (bOn) return;

        networkObject.SendRPC(RPC_CLIENT_TURN_SET_ON, true, HawkNetworking.RPCRecievers.NonOwner, true);

        OnTurnOn();
    }
    public void TurnOff()
    {
        if (networkObject == null || networkObject.IsServer() == false) return;
        if (!bOn) return;

        networkObject.SendRPC(RPC_CLIENT_TURN_SET_ON, true, HawkNetworking.RPCRecievers.NonOwner, false);

        OnTurnOff();
    }

    void OnTurnOn()
    {
        bOn = true;

        bladeUpdate.bladeValue = 0.0f;
        bladePosInvCos = Mathf.Acos(bladeUpdate.bladeValue);

        if (updateBladeCoroutine == null)
        {
            updateBladeCoroutine = StartCoroutine(UpdateBlade());
        }
    }
    /// <summary>
    /// Keeps or restarts the update loop so the blade can wind down; UpdateBlade then eases the
    /// value to 0 and the spin to rest before ending.
    /// </summary>
    void OnTurnOff()
    {
        bOn = false;

        if (updateBladeCoroutine == null)
        {
            updateBladeCoroutine = StartCoroutine(UpdateBlade());
        }
    }

    IEnumerator UpdateBlade()
    {
        while (true)
        {
            yield return null;

            // Only one peer simulates: the driver's owner if someone drives, otherwise the server;
            // the others apply received values.
            if (bOn)
            {
                if (playerController)
                {
                    if (playerController.networkObject.IsOwner())
                    {
                        UpdateBladeMovement();
                    }
                }
                else
                {
                    // No player controlling
                    if (networkObject.IsServer())
                    {
                        UpdateBladeMovement();
                    }
                }

                currentBladeRotationSpeed = Mathf.MoveTowards(currentBladeRotationSpeed, bladeRotationSpeed,
                    Time.deltaTime * bladeRotationAcceleration);
            }
            else
            {
                // Position returns to the centre at 1 unit per second, for example from 1 to 0 in
                // one second.
                bladeUpdate.bladeValue = Mathf.MoveTowards(bladeUpdate.bladeValue, 0.0f, Time.deltaTime);

                currentBladeRotationSpeed = Mathf.MoveTowards(currentBladeRotationSpeed, 0.0f, 
                    Time.deltaTime * bladeRotationAcceleration);

                // End when almost stopped
                if (Mathf.Abs(bladeUpdate.bladeValue) <= 0.01f && currentBladeRotationSpeed <= 0.01f)
                {
                    break;
                }
            }

            // Runs on every peer each frame. The blade spins around bladeRotationAxis, and the
            // value is mapped from -1..1 to 0..1 between start and end, so 0 is the midpoint where
            // cuts count as correct.
            Quaternion quatRotationDelta = Quaternion.AngleAxis(currentBladeRotationSpeed * Time.deltaTime, bladeRotationAxis);
            bladeTranform.localRotation *= quatRotationDelta;
            bladeTranform.position = Vector3.Lerp(bladeTranformStart.position, bladeTranformEnd.position, (bladeUpdate.bladeValue + 1.0f) / 2.0f);
        }
        // Cleared only after the wind-down ends, so a later TurnOn or TurnOff starts a fresh loop.
        updateBladeCoroutine = null;
    }
    /// <summary>
    /// During a pending cut the phase is frozen, but the current value is still sent.
    /// </summary>
    void UpdateBladeMovement()
    {
        if (!bPendingCut)
        {
            bladePosInvCos += Time.deltaTime * bladeSpeed;
            bladeUpdate.bladeValue = Mathf.Cos(bladePosInvCos);
        }

        ClientUpdateBlade();
    }

    /// <summary>
    /// Skips sends within 1/30 s of the last one and on peers that are not simulating. The server
    /// sends straight to others, and a driving client sends to the server, which relays.
    /// </summary>
    void ClientUpdateBlade()
    {
        if (Time.time - clientBladeLastSentTime <= BladeUpdateInterval)
        {
            return;
        }

        if (playerController && !playerController.networkObject.IsOwner())
        {
            return;
        }

        if (!playerController && !networkObject.IsServer())
        {
            return;
        }

        clientBladeLastSentTime = Time.time;

        if (networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_BLADE, 
                HawkNetworking.RPCRecievers.Others, bladeUpdate.SerializeNonAlloc());
        }
        else
        {
            networkObject.SendRPCUnreliable(RPC_SERVER_UPDATE_BLADE, 
                HawkNetworking.RPCRecievers.OwnerOrServer, bladeUpdate.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Accepted only from the owner of the driver's network object. The server applies the value
    /// unless it owns the driver itself, then relays it to others.
    /// </summary>
    void ServerUpdateBlade(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            ConstructionRecycleMachineCuterBladeUpdate deserialized = reader.ReadBytesAndSize().Deserialize<ConstructionRecycleMachineCuterBladeUpdate>();

            if (!playerController.networkObject.IsOwner())
            {
                    bladeUpdate = deserialized;
            }

            networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_BLADE, HawkNetworking.RPCRecievers.Others, deserialized.SerializeNonAlloc());
        }
    }
    /// <summary>
    /// Received values are ignored on the server and on the driver's owner, which both keep their
    /// own.
    /// </summary>
    void ClientUpdateBlade(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }
        if (playerController && playerController.networkObject.IsOwner())
        {
            return;
        }
        bladeUpdate = reader.ReadBytesAndSize().Deserialize<ConstructionRecycleMachineCuterBladeUpdate>();
    }

    /// <summary>
    /// Ignores a repeat of the current state so OnTurnOn does not reset the blade twice.
    /// </summary>
    void ClientTurnSetOn(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }
        bool bTurn = reader.ReadBoolean();

        if (bOn == bTurn)
        {
            return;
        }

        if (bTurn)
        {
            OnTurnOn();
        }
        else
        {
            OnTurnOff();
        }

    }

    /// <summary>
    /// Accepted only from the host. Pending is set on every peer before the animation, so the blade
    /// freezes and cut input stops at once.
    /// </summary>
    void ClientCut(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost) return;

        if (bladeHolderAnimator)
        {
            bool bCorrectCut = reader.ReadBoolean();
            bPendingCut = true;

            if (bCorrectCut)
            {
                bladeHolderAnimator.SetTrigger("tCutCorrect");
            }
            else
            {
                bladeHolderAnimator.SetTrigger("tCutWrong");
            }
        }
    }

    /// <summary>
    /// A cut is accepted only from the driver's owner when none is pending or recently finished.
    /// The client-reported result is then relayed to RPCRecievers.Everyone.
    /// </summary>
    void ServerCut(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }
        if (playerController && playerController.networkObject.GetOwner() == info.sender && !IsPendingCut())
        {
            bool bCorrectCut = reader.ReadBoolean();

            networkObject.SendRPC(RPC_CLIENT_CUT, HawkNetworking.RPCRecievers.Everyone, bCorrectCut);
        }
    }
    /// <summary>
    /// True during a cut animation and for one second after it finishes.
    /// </summary>
    public bool IsPendingCut()
    {
        return bPendingCut || Time.time - cutFinishedTime <= 1.0f;
    }
}
