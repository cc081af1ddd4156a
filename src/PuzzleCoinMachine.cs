/*
 * Runs a networked code puzzle. The server picks a random, non-repeating code entry for each coin
 * door, tells each door its correct prefab, and sends the code indices to all peers. A server
 * coroutine periodically asks all peers to flash the code on the displays, one display at a time.
 * Door callbacks count correct inputs; a wrong input resets every door and, on the server,
 * generates a new code. Reaching the door count triggers the completion RPC, which hides the
 * displays, fades the waterfall sound and animation, runs camera cutscenes for nearby players and,
 * on the server, stops the flowing water found by GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using Random = UnityEngine.Random;

public class PuzzleCoinMachine : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_ON_CORRECT;
    private byte RPC_CLIENT_ON_WRONG;
    private byte RPC_CLIENT_SEND_DATA;
    private byte RPC_CLIENT_SHOW_DISPLAY;
    
    [SerializeField] private PuzzleCoinMachineData[] potentialCodes; 
    [SerializeField] private PuzzleCoinDoor[] inputs;
    [SerializeField] private PuzzleCoinMachineDisplay[] codeDisplays;

    [SerializeField] private float showDisplayEverySeconds = 5f;
    [SerializeField] private float eachDisplayShowTime = 1f;

    [SerializeField] private Animator waterAnimator;
    [SerializeField] private string puzzleCoinWaterGuidStr_Flowing;

    [SerializeField] private CameraFocusTransition completedCameraFocus;
    [SerializeField] private Transform centerRoomTransform;
    [SerializeField] private float playerRadius = 10f;

    [SerializeField] private CameraFocusLookAt waterfallCameraFocus;
    
    [SerializeField, EventRef] private string allCorrectSound;
    [SerializeField, EventRef] private string wrongSound;
    [SerializeField, EventRef] private string showOrderSound;
    [SerializeField, EventRef] private string waterFallSound;
    [SerializeField] private SoundRoomData soundRoomData;
    [SerializeField] private float hideFlowingWaterTime = 2f;
    [SerializeField] private float showWaterFallCameraFor = 1f;
    
    /// <summary>
    /// Holds one byte per input: the index into potentialCodes that the input expects. The server
    /// fills it in GenerateCode, and every peer replaces it in ClientSendData.
    /// </summary>
    private PuzzleCoinMachineCodesData data = new PuzzleCoinMachineCodesData();
    /// <summary>
    /// Counts correct inputs since the last reset; reaching inputs.Length completes the puzzle and
    /// ends the display broadcast loop.
    /// </summary>
    private int completeCount = 0;
    
    /// <summary>
    /// Kept so that a new display request, or completion, can stop a flash sequence that is still
    /// running.
    /// </summary>
    private Coroutine showCodesCoroutine;

    /// <summary>
    /// Parsed from the serialized string in NetworkStart. The water may register later than this
    /// component, so it also arrives through the GUID-assigned callback.
    /// </summary>
    private Guid puzzleCoinWaterGuid_Flowing;
    private PuzzleCoinWater flowingWater;
    
    /// <summary>
    /// Set on completion, so water that is found afterwards is stopped at once.
    /// </summary>
    private bool bIsCompleted;

    private FMOD.Studio.EventInstance waterInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_SEND_DATA = networkObject.RegisterRPC(ClientSendData);
        RPC_CLIENT_SHOW_DISPLAY = networkObject.RegisterRPC(ClientShowDisplay);
        RPC_CLIENT_ON_CORRECT = networkObject.RegisterRPC(ClientOnCorrect);
        RPC_CLIENT_ON_WRONG = networkObject.RegisterRPC(ClientOnWrong);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        // Starts the looping waterfall sound once, at the water animator's position.
        if (!waterInstance.isValid() && !string.IsNullOrEmpty(waterFallSound) && waterAnimator)
        {
            waterInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, waterFallSound);
            waterInstance.set3DAttributes(RuntimeUtils.To3DAttributes(waterAnimator.transform.position));
            waterInstance.start();
        }

        if (inputs != null)
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i])
                {
                    inputs[i].onCorrect += OnCorrectCode;
                    inputs[i].onWrong += OnWrongCode;
                }
            }
        }

        // Sized to one entry per input before the server fills it; ClientSendData later overwrites
        // the contents on each peer.
        if (data.codes == null)
        {
            data.codes = new byte[inputs.Length];
        }

        if (networkObject.IsServer())
        {
            GenerateCode();

            StartCoroutine(ServerDisplayUpdate());
        }

        // The water component may already be registered, so it is looked up now, and the callback
        // handles one assigned later. If the string does not parse, neither step happens.
        if (Guid.TryParse(puzzleCoinWaterGuidStr_Flowing, out puzzleCoinWaterGuid_Flowing))
        {
            GUIDComponent foundComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(puzzleCoinWaterGuid_Flowing);
            if (foundComponent)
            {
                OnPuzzleCoinWaterAssigned(foundComponent);
            }

            GUIDComponentManager.Instance.AddAssignedCallback(puzzleCoinWaterGuid_Flowing, OnPuzzleCoinWaterAssigned);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The manager may already be gone at teardown, so unregistering is skipped rather than
        // touching a missing instance.
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(puzzleCoinWaterGuid_Flowing, OnPuzzleCoinWaterAssigned);
        }

        if (waterInstance.isValid())
        {
            waterInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, waterInstance);
        }
    }

    private void GenerateCode()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            Debug.LogError("NetworkObject is null or you are calling this from a client");
            return;
        }
        
        // Codes are drawn without repetition, so there must be at least as many entries as inputs.
        if (potentialCodes == null || potentialCodes.Length < inputs.Length)
        {
            Debug.LogError("There isn't enough potential codes to generate codes for the amount of inputs are assigned!");
            return;
        }

        if (inputs.Length != codeDisplays.Length)
        {
            Debug.LogError("Inputs and displays count do not match");
            return;
        }
        
        byte[] currentCodes = data.codes;

        List<byte> potentialInputs = new List<byte>();

        // Builds the pool of entry indices 0..n-1.
        for (byte i = 0; i < potentialCodes.Length; i++)
        {
            potentialInputs.Add(i);
        }

        // Draws from the pool without replacement, so each input gets a distinct entry. Example:
        // with 4 entries and 3 inputs the pool is [0,1,2,3]; drawing index 2 gives code 2 and
        // leaves [0,1,3], and so on.
        for (int i = 0; i < currentCodes.Length; i++)
        {
            int randomIndex = Random.Range(0, potentialInputs.Count);
            currentCodes[i] = potentialInputs[randomIndex];
            potentialInputs.RemoveAt(randomIndex);
        }
        
        for (int i = 0; i < inputs.Length; i++)
        {
            // Each door learns which prefab counts as correct for its own position in the code.
            inputs[i].SetCorrectPrefab(potentialCodes[currentCodes[i]].puzzlePrefab);
        }
        
        // Broadcasts the serialized codes, so every peer's displays show the same order.
        networkObject.SendRPC(RPC_CLIENT_SEND_DATA, true, RPCRecievers.Everyone, data.SerializeNonAlloc());
    }

    private IEnumerator ServerDisplayUpdate()
    {
        // A single WaitForSeconds object is reused for every loop iteration.
        WaitForSeconds wait = new WaitForSeconds(showDisplayEverySeconds);
        
        // Stops broadcasting once every input is correct. Sent to all, so the host's players see
        // the code too.
        while (completeCount < inputs.Length)
        {
            networkObject.SendRPC(RPC_CLIENT_SHOW_DISPLAY, RPCRecievers.All);
            
            yield return wait;
        }
    }

    private void OnCorrectCode(PuzzleCoinDoor coinDoor)
    {
        // Extra correct callbacks after completion are ignored, so the count never exceeds
        // inputs.Length.
        if (completeCount >= inputs.Length)
        {
            return;
        }
        
        completeCount++;

        // Only the server announces completion, and only on the increment that reaches the count.
        if (completeCount >= inputs.Length && networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_CORRECT, true, RPCRecievers.IncludeHost);
        }
    }

    private void OnWrongCode(PuzzleCoinDoor coinDoor)
    {
        // Any wrong input clears all progress. The server then generates a new code and broadcasts
        // it, so the old order no longer opens anything.
        ResetAllInputs();
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_WRONG, RPCRecievers.All);
            GenerateCode();
            
        }
    }

    private void OnPuzzleCoinWaterAssigned(GUIDComponent component)
    {
        flowingWater = component.GetComponent<PuzzleCoinWater>();

        // If the puzzle finished before the water was found, the water is stopped with no fade.
        if (flowingWater && bIsCompleted)
        {
            flowingWater.StopFlowingWater(0f);
        }
    }
    
    private void ResetAllInputs()
    {
        completeCount = 0;
        
        if (inputs != null)
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i])
                {
                    inputs[i].ResetPuzzle();
                }
            }
        }
    }

    private IEnumerator ShowDisplay_Enumerator()
    {
        // Skips if the codes have not arrived yet or do not line up one-to-one with the displays.
        if (data.codes == null || codeDisplays.Length != data.codes.Length)
        {
            yield break;
        }

        // Each display in turn gets its entry's mesh, stays visible for eachDisplayShowTime, and
        // is hidden before the next one. With three displays at 1s each, the sequence lasts about
        // 3s.
        for (int i = 0; i < codeDisplays.Length; i++)
        {
            float time = Time.time;
            PuzzleCoinMachineDisplay display = codeDisplays[i];
            PuzzleCoinMachineData puzzle = potentialCodes[data.codes[i]];

            if (display.meshFilter)
            {
                display.meshFilter.sharedMesh = puzzle.displayMesh;
            }

            if (codeDisplays[i].renderer)
            {
                codeDisplays[i].renderer.enabled = true;
            }

            if (!string.IsNullOrEmpty(showOrderSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoomData, showOrderSound, transform.position);
            }

            while (Time.time - time <= eachDisplayShowTime)
            {
                yield return null;
            }

            if (codeDisplays[i].renderer)
            {
                codeDisplays[i].renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// Waits until both camera shots are over before fading the water. With a 2s waterfall shot, a
    /// 1s hold and a 3s completion shot, the fade starts after 2+1+3+0.2 = 6.2s.
    /// </summary>
    private IEnumerator HideFlowingWater()
    {
        if (waterfallCameraFocus)
        {
            yield return new WaitForSeconds(waterfallCameraFocus.GetDuration() + showWaterFallCameraFor);
        }

        if (completedCameraFocus)
        {
            yield return new WaitForSeconds(completedCameraFocus.GetDuration());
        }

        yield return new WaitForSeconds(.2f);

        if (flowingWater)
        {
            flowingWater.StopFlowingWater(hideFlowingWaterTime);
        }
    }

    private IEnumerator StartCutscene(PlayerController playerController)
    {
        // A player who is already in a cutscene gets none, so camera sequences never overlap.
        if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
        {
            yield break;
        }
        
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false, false);
        
        // Saved so the player's camera can return to what it was showing before the cutscene.
        CameraFocus previousCamera = playerController.GetCurrentCameraFocus();
        
        if (waterfallCameraFocus)
        {
            yield return waterfallCameraFocus.SetToCamera(new PlayerController[] {playerController});
            yield return new WaitForSeconds(showWaterFallCameraFor);
        }

        if (completedCameraFocus)
        {
            yield return completedCameraFocus.SetToCamera(new PlayerController[] {playerController});
        }

        // Holds the final shot for the water fade time plus half a second.
        yield return new WaitForSeconds(hideFlowingWaterTime + .5f);
        
        // The player may have left during the waits, so the camera is restored only if the
        // controller still exists.
        if (playerController)
        {
            if (previousCamera)
            {
                playerController.SetOwnerCameraFocus(previousCamera);
            }
            else
            {
                playerController.SetOwnerCameraFocusPlayer();
            }
            UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
        }
    }

    private IEnumerator DelayWaterFallAnimation()
    {
        if (waterfallCameraFocus)
        {
            yield return new WaitForSeconds(waterfallCameraFocus.GetDuration());
        }

        // Clearing the handle makes isValid false, so OnDestroy does not stop and release this
        // instance a second time.
        if (waterInstance.isValid())
        {
            waterInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, waterInstance);
            waterInstance.clearHandle();
        }
        
        if (waterAnimator)
        {
            waterAnimator.SetBool("bHide", true);
        }
    }
    
    private void ClientSendData(HawkNetReader reader, HawkRPCInfo info)
    {
        data.Deserialize(reader.ReadBytesAndSize());
    }

    private void ClientShowDisplay(HawkNetReader reader, HawkRPCInfo info)
    {
        // Restarts the flash sequence from the first display if a previous sequence is still
        // running.
        if (showCodesCoroutine != null)
        {
            StopCoroutine(showCodesCoroutine);
        }

        showCodesCoroutine = StartCoroutine(ShowDisplay_Enumerator());
    }
    
    private void ClientOnWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(wrongSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoomData, wrongSound, transform.position);
        }
    }

    private void ClientOnCorrect(HawkNetReader reader, HawkRPCInfo info)
    {
        // Completion is accepted only when the host sent it.
        if (!info.sender.IsHost)
        {
            return;
        }
        
        bIsCompleted = true;
        StartCoroutine(DelayWaterFallAnimation());

        if (showCodesCoroutine != null)
        {
            StopCoroutine(showCodesCoroutine);
        }

        // hide all displays
        for (int i = 0; i < codeDisplays.Length; i++)
        {
            if (codeDisplays[i].renderer)
            {
                codeDisplays[i].renderer.enabled = false;
            }
        }

        // hide flowing water after its done animating
        if (networkObject.IsServer())
        {
            StartCoroutine(HideFlowingWater());
        }
        // see if any player is within the area, if so, do a cutscene that is focused on the flowing water
        if (centerRoomTransform)
        {
            // Only players within playerRadius of the room centre get the sound and the cutscene.
            List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(centerRoomTransform.position, playerRadius, true);
            
            if (playerControllers.Count > 0)
            {
                if (!string.IsNullOrEmpty(allCorrectSound))
                {
                    WobblySoundRoomManager.PlayOneShot(soundRoomData, allCorrectSound, transform.position);
                }
                
                for (int i = 0; i < playerControllers.Count; i++)
                {
                    StartCoroutine(StartCutscene(playerControllers[i]));
                }
            }
        }
        
        
    }

    /// <summary>
    /// Draws the radius used to pick the players who get the completion cutscene.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (centerRoomTransform)
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireSphere(centerRoomTransform.position, playerRadius);
        }
    }
}
