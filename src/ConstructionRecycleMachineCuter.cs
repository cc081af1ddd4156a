/*
 * Runs a wood-cutting station where a conveyor carries a row of planks past a blade and a player
 * must time each cut. When the machine turns on, the server's ServerRunningCoroutine moves each
 * plank to the cut point. It waits there until the blade reports a correct cut through
 * onServerCutSuccessfully, then advances the shared plank index. Every peer runs coroutines for
 * plank visibility and for reading the driver's cut button. The server sends the plank index and
 * ready-to-cut state to all peers by RPC, and the index handler swaps plank meshes and refreshes
 * the UI progress bar.
 */
using FMODUnity;
using System.Collections;
using UnityEngine;

public class ConstructionRecycleMachineCuter : ConstructionRecycleMachineType
{
    /// <summary>
    /// Rewired action that triggers a cut and is also passed to the UI as the button prompt to
    /// show.
    /// </summary>
    private const string Rewired_CutButton = "Jump";

    /// <summary>
    /// RPC ids assigned in RegisterRPCs; the Server* setters send through them, so registration
    /// must come first.
    /// </summary>
    byte RPC_CLIENT_SET_CURRENT_WOOD_INDEX;
    byte RPC_CLIENT_SET_IS_READY_TO_CUT;

    [SerializeField]
    Mesh woodMesh;
    [SerializeField]
    Mesh woodReadyToCutMesh;
    [SerializeField]
    Mesh woodCutMesh;

    [SerializeField]
    Transform startWoodTransform;
    [SerializeField]
    Transform cutWoodTransform;
    [SerializeField]
    Transform endWoodTransform;
    [SerializeField]
    ConveyorBeltPlatform conveyorBeltPlatform;
    /// <summary>
    /// Planks in conveyor order. The code moves them only by moving woodGameObject, and the last
    /// one is never cut but carried to endWoodTransform.
    /// </summary>
    [SerializeField]
    MeshRenderer[] woodRenderers;
    /// <summary>
    /// woodVisibleIn and woodVisibleOut act as planes through their positions facing along their
    /// forward axes; UpdateWoodVisibility shows only planks between them.
    /// </summary>
    [SerializeField]
    Transform woodVisibleIn;
    [SerializeField]
    Transform woodVisibleOut;
    [SerializeField]
    GameObject woodGameObject;

    [SerializeField]
    Transform bladeTransform;
    [SerializeField]
    ConstructionRecycleMachineCuterBlade blade;

    [SerializeField]
    SoundRoomData soundRoom;

    [SerializeField, EventRef]
    string machineIdleSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_WoodCutter_Idle";

    UIConstructionRecycleMachine uiConstruction;

    Coroutine runningCoroutine = null;
    Coroutine woodVisiblityCoroutine = null;
    Coroutine playerInputCoroutine = null;

    /// <summary>
    /// bCorrectCut is set on the server by the blade callback and consumed by
    /// ServerRunningCoroutine. bReadyToCut holds the server's value as applied on each peer by
    /// ClientSetIsReadyToCut.
    /// </summary>
    bool bCorrectCut = false;
    bool bReadyToCut = false;

    FMOD.Studio.EventInstance machineSoundInstance;

    /// <summary>
    /// Index of the plank at or heading to the cut point, as last received from the host.
    /// </summary>
    byte currentCutWoodIndex;

    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_CURRENT_WOOD_INDEX = networkObject.RegisterRPC(ClientSetCurrentWoodIndex);
        RPC_CLIENT_SET_IS_READY_TO_CUT = networkObject.RegisterRPC(ClientSetIsReadyToCut);
    }
    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The blade raises this callback only on the server, so only the server's running
        // coroutine ever sees a correct cut.
        blade.onServerCutSuccessfully += OnBladeCutSuccessfully;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Unlike OnTurnOff, this stops the idle sound at once, with no fade-out.
        if (machineSoundInstance.isValid())
        {
            machineSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, machineSoundInstance);
        }
    }
    protected override void OnTurnOn()
    {
        base.OnTurnOn();

        if (woodGameObject)
        {
            woodGameObject.SetActive(true);
        }

        // The reset runs before the coroutines start, so plank 0 sits at startWoodTransform and
        // every renderer stays hidden until UpdateWoodVisibility decides.
        ResetWood();

        // Only the server drives the plank sequence; other peers get its index and ready state by
        // RPC.
        if (runningCoroutine == null && networkObject.IsServer())
        {
            runningCoroutine = StartCoroutine(ServerRunningCoroutine());
        }

        if (woodVisiblityCoroutine == null)
        {
            woodVisiblityCoroutine = StartCoroutine(UpdateWoodVisibility());
        }

        if (playerInputCoroutine == null)
        {
            playerInputCoroutine = StartCoroutine(UpdatePlayerInput());
        }

        if (blade)
        {
            blade.TurnOn();
        }

        // An instance is created only when none is held, so a second turn-on does not start
        // another idle loop.
        if (!string.IsNullOrEmpty(machineIdleSound) && !machineSoundInstance.isValid())
        {
            machineSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, machineIdleSound, 1.0f);
            machineSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            machineSoundInstance.start();
        }
    }
    protected override void OnTurnOff()
    {
        base.OnTurnOff();

        if (woodGameObject)
        {
            woodGameObject.SetActive(false);
        }

        if (machineSoundInstance.isValid())
        {
            machineSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, machineSoundInstance);
            // Clearing the handle makes isValid false, so the next OnTurnOn creates a fresh
            // instance instead of touching the released one.
            machineSoundInstance.clearHandle();
        }

        ResetWood();

        // Drops a correct cut left over from this run so the first plank of the next run is not
        // skipped.
        bCorrectCut = false;

        if (runningCoroutine != null)
        {
            StopCoroutine(runningCoroutine);
            runningCoroutine = null;
        }
        if (woodVisiblityCoroutine != null)
        {
            StopCoroutine(woodVisiblityCoroutine);
            woodVisiblityCoroutine = null;
        }
        if (playerInputCoroutine != null)
        {
            StopCoroutine(playerInputCoroutine);
            playerInputCoroutine = null;
        }

        if (blade)
        {
            blade.TurnOff();
        }
    }

    /// <summary>
    /// Called on the server from the blade's correct-cut animation event.
    /// </summary>
    void OnBladeCutSuccessfully()
    {
        bCorrectCut = true;
    }

    /// <summary>
    /// Returns the plank row to its start: index 0 and not ready (sent only when running on the
    /// server), and every renderer hidden. woodGameObject is shifted by the gap between plank 0 and
    /// startWoodTransform, so plank 0 lands exactly there and the others keep their spacing.
    /// </summary>
    void ResetWood()
    {
        ServerSetCurrentWoodIndex((byte)0);
        ServerSetReadyToCut(false);

        for (int i = 0; i < woodRenderers.Length; ++i)
        {
            if (woodRenderers[i])
            {
                woodRenderers[i].enabled = false;
            }
        }

        if (woodRenderers.Length > 0)
        {
            Vector3 vDiff = startWoodTransform.position - woodRenderers[0].transform.position;
            woodGameObject.transform.position += vDiff;
        }
    }

    /// <summary>
    /// Runs on every peer each frame. Only the peer whose driver is local reads the button, and the
    /// blade then sends the cut to the server. The prompt follows bCanCut on any peer that has the
    /// UI.
    /// </summary>
    IEnumerator UpdatePlayerInput()
    {
        while (true)
        {
            yield return null;

            // A cut is possible only when the server has a plank waiting at the cut point and the
            // blade is neither playing a cut nor within a second of finishing one.
            bool bCanCut = !blade.IsPendingCut() && bReadyToCut;

            if (bCanCut)
            {
                PlayerController driverController = GetDriverController();
                if (driverController && driverController.IsLocal())
                {
                    PlayerControllerInputManager inputMan = driverController.GetPlayerControllerInputManager();
                    if (inputMan)
                    {
                        Rewired.Player playerIn = inputMan.GetRewiredPlayer();
                        if(playerIn != null)
                        {
                            if (playerIn.GetButtonDown(Rewired_CutButton))
                            {
                                blade.Cut();
                            }
                        }
                    }
                }
            }

            if (uiConstruction)
            {
                if (bCanCut)
                {
                    uiConstruction.ShowButtonPrompt(Rewired_CutButton);
                }
                else
                {
                    uiConstruction.HideButtonPrompt();
                }
            }
        }
    }

    /// <summary>
    /// With N planks this makes N-1 cuts: planks 0 to N-2 are each carried to cutWoodTransform and
    /// held until a correct cut, and then the index advances. Example: with 3 planks, planks 0 and
    /// 1 are cut and the index goes to 1 then 2. Plank 2 is then carried to endWoodTransform and
    /// the machine turns itself off.
    /// </summary>
    IEnumerator ServerRunningCoroutine()
    {
        int woodIndex = 0;
        while (woodIndex < woodRenderers.Length - 1)
        {
            yield return MovePlankToTransformUsingConveyorBelt(woodIndex, cutWoodTransform);
            // A wrong cut never sets bCorrectCut, so the plank stays until a correct cut lands.
            while (bCorrectCut == false)
            {
                yield return null;
            }
            // Cleared before advancing so one correct cut counts for only one plank.
            bCorrectCut = false;
            ServerSetCurrentWoodIndex((byte)(woodIndex + 1));

            ++woodIndex;
        }

        if (woodRenderers.Length > 0)
        {
            yield return MovePlankToTransformUsingConveyorBelt(woodRenderers.Length - 1, endWoodTransform);
        }
        TurnOff();

        runningCoroutine = null;
    }

    /// <summary>
    /// Moves the whole row until the chosen plank reaches target. Ready-to-cut is cleared and the
    /// belt runs during the trip, then both flip on arrival.
    /// </summary>
    IEnumerator MovePlankToTransformUsingConveyorBelt(int woodIndex, Transform target)
    {
        ServerSetReadyToCut(false);
        conveyorBeltPlatform.SetIsOn(true);

        MeshRenderer rend = woodRenderers[woodIndex];
        while (true)
        {
            yield return null;

            // Distance is measured from the chosen plank, not from the row's root, so the row
            // stops when that plank arrives.
            Vector3 vDir = target.position - rend.transform.position;

            // Arrival is within about 0.07 units (0.005 squared); the snap below then places the
            // plank exactly.
            if (vDir.sqrMagnitude <= 0.005f)
            {
                break;
            }
            Vector3 vNormalized = vDir.normalized;
            // Each frame's step uses the belt's current speed, so the planks move at the speed the
            // belt reports.
            woodGameObject.transform.position += vNormalized * conveyorBeltPlatform.GetCurrentSpeed() * Time.deltaTime;
        }

        // Keeps the plank's offset from the root and places the root so the plank sits exactly on
        // target.
        Vector3 vOffset = rend.transform.position - woodGameObject.transform.position;
        woodGameObject.transform.position = target.position - vOffset;

        ServerSetReadyToCut(true);
        conveyorBeltPlatform.SetIsOn(false);
    }

    /// <summary>
    /// Each frame, hides any plank behind woodVisibleIn (dot with its forward ≤ 0) or past
    /// woodVisibleOut (dot with its reversed forward ≤ 0). Example: a plank 1 unit ahead of
    /// woodVisibleIn and 1 unit short of woodVisibleOut gives dots of 1 and 1, so it is shown.
    /// </summary>
    IEnumerator UpdateWoodVisibility()
    {
        while (true)
        {
            yield return null;


            Vector3 vVisibleTargetInPos = woodVisibleIn.position;
            Vector3 vVisibleTargetOutPos = woodVisibleOut.position;

            Vector3 vVisibleFwdIn = woodVisibleIn.forward;
            Vector3 vVisibleFwdOut = woodVisibleOut.forward;

            for (int i = 0; i < woodRenderers.Length; ++i)
            {
                MeshRenderer rend = woodRenderers[i];

                Vector3 vPos = rend.transform.position;

                Vector3 vFromInPos = vPos - vVisibleTargetInPos;
                Vector3 vFromOutPos = vPos - vVisibleTargetOutPos;

                bool bHide = false;
                bHide |= Vector3.Dot(vFromInPos, vVisibleFwdIn) <= 0.0f;
                bHide |= Vector3.Dot(vFromOutPos, -vVisibleFwdOut) <= 0.0f;

                rend.enabled = !bHide;
            }
        }
    }

    protected override void OnUIReady(UIElement ui)
    {
        base.OnUIReady(ui);
        ui.Show();
        // The cast yields null for other UI types; UpdateUI and the prompt code then do nothing.
        uiConstruction = ui as UIConstructionRecycleMachine;
        UpdateUI();
    }

    void UpdateUI()
    {
        if (uiConstruction)
        {
            // Progress is planks cut over planks that can be cut. Example: 5 planks allow 4 cuts,
            // so index 2 shows 0.5 and index 4 shows 1.
            uiConstruction.SetProgressValue((float)currentCutWoodIndex / (float)(woodRenderers.Length - 1));
        }
    }

    /// <summary>
    /// Server-only, and the value is sent to RPCRecievers.All on every call, with no change check.
    /// </summary>
    void ServerSetCurrentWoodIndex(byte index)
    {
        if (networkObject == null || networkObject.IsServer() == false) return;

        networkObject.SendRPC(RPC_CLIENT_SET_CURRENT_WOOD_INDEX, true, HawkNetworking.RPCRecievers.All, index);
    }
    void ServerSetReadyToCut(bool bReadyToCut)
    {
        if (networkObject == null || networkObject.IsServer() == false) return;

        // Compares with the value last applied by ClientSetIsReadyToCut, so a repeat of an already
        // applied value sends nothing.
        if (this.bReadyToCut == bReadyToCut) return;

        networkObject.SendRPC(RPC_CLIENT_SET_IS_READY_TO_CUT, true, HawkNetworking.RPCRecievers.All, bReadyToCut);
    }
    /// <summary>
    /// Only values sent by the host are applied.
    /// </summary>
    void ClientSetIsReadyToCut(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost) return;
        bReadyToCut = reader.ReadBoolean();
    }
    void ClientSetCurrentWoodIndex(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (info.sender.IsHost == false) return;
        currentCutWoodIndex = reader.ReadByte();

        for (int i = 0; i < woodRenderers.Length; ++i)
        {
            MeshFilter foundFilter = woodRenderers[i].GetComponent<MeshFilter>();
            if (foundFilter)
            {
                // Planks before the index, and the last plank, get the cut mesh; the plank at the
                // index gets the ready mesh; later planks stay whole. Example: with 4 planks and
                // index 1, the meshes are cut, ready, whole, cut.
                if (currentCutWoodIndex > i || i == woodRenderers.Length - 1)
                {
                    foundFilter.sharedMesh = woodCutMesh;
                }
                else if (currentCutWoodIndex == i)
                {
                    foundFilter.sharedMesh = woodReadyToCutMesh;
                }
                else
                {
                    foundFilter.sharedMesh = woodMesh;
                }
            }
        }

        UpdateUI();
    }
}
