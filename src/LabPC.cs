/*
 * Runs a networked keypad puzzle that shows entered digits and checks them against a fixed code.
 * The server is the only side that accepts keys in EnterKey. After each key it sends the whole
 * entered list to every client, and each side then redraws its digit slots through
 * OnCodeEnteredChanged. When every slot is filled, the CheckCode coroutine compares the digits
 * with the code and clears the display. On a match it runs a camera cutscene for nearby players
 * and switches on the objects tied to a GUID; otherwise it shows the wrong screen for two seconds.
 * RegisterRPCs must assign the RPC ids before any of them are sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using FMODUnity;
using UnityEngine;

public class LabPC : HawkNetworkBehaviour
{
    /// <summary>
    /// The digits are compared one by one with the entered list. A check only starts once the
    /// entered count reaches enteredFilters.Length, so if the two lengths differ the length test in
    /// CheckCode fails every attempt.
    /// </summary>
    [SerializeField]
    private int[] code = new int[] { 2, 9, 7, 4 };

    /// <summary>
    /// Indexed by digit value, so key 7 shows numDecals[7] in its slot.
    /// </summary>
    [SerializeField]
    private Mesh[] numDecals;

    [SerializeField]
    private Material defaultMaterial;

    [SerializeField]
    private Material wrongMaterial;

    [SerializeField]
    private Material completedMaterial;

    [SerializeField]
    private MeshRenderer pcScreenRenderer;

    /// <summary>
    /// Slot in the screen renderer's material array that the three screen RPCs overwrite.
    /// </summary>
    [SerializeField]
    private int materialIndex = 1;

    [SerializeField, EventRef]
    private string completeSound;

    [SerializeField, EventRef]
    private string wrongSound;

    /// <summary>
    /// Parsed as a Guid only when the cutscene ends; if it does not parse, nothing is switched on.
    /// </summary>
    [SerializeField]
    private string wobblySetOnGUID;

    /// <summary>
    /// Used both to pick the players who get the cutscene cameras and for the editor gizmo.
    /// </summary>
    [SerializeField]
    private float playerCutsceneRadius = 5.0f;

    [SerializeField]
    private CameraFocusLookAt toButtonCamera;

    [SerializeField]
    private CameraFocusLookAt toScreenCamera;

    /// <summary>
    /// There is one filter per digit slot, and its length caps how many keys can be entered before
    /// a check.
    /// </summary>
    [SerializeField]
    private MeshFilter[] enteredFilters;

    /// <summary>
    /// The server changes this and serializes it to clients; clients overwrite their copy on
    /// ClientCodeEnteredChanged.
    /// </summary>
    private LabPCData data = new LabPCData();
    /// <summary>
    /// RPC ids are filled in by RegisterRPCs and used as handles in SendRPC.
    /// </summary>
    private byte RPC_CLIENT_CODE_ENTERED_CHANGED;
    private byte RPC_CLIENT_SET_SCREEN_TO_COMPLETED;
    private byte RPC_CLIENT_SET_SCREEN_TO_WRONG;
    private byte RPC_CLIENT_SET_SCREEN_TO_DEFAULT;

    /// <summary>
    /// Set for as long as a check runs and blocks EnterKey. The wrong-code path clears it after the
    /// two-second wrong screen; the matched path leaves it set, so later keys are ignored.
    /// </summary>
    private bool bProcessing = false;

    /// <summary>
    /// Applies the starting entered list so the slots match data; with an empty list every filter
    /// mesh is cleared.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        OnCodeEnteredChanged(data.enteredCodes);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CODE_ENTERED_CHANGED = networkObject.RegisterRPC(ClientCodeEnteredChanged);
        RPC_CLIENT_SET_SCREEN_TO_COMPLETED = networkObject.RegisterRPC(ClientSetScreenToCompleted);
        RPC_CLIENT_SET_SCREEN_TO_WRONG = networkObject.RegisterRPC(ClientSetScreenToWrong);
        RPC_CLIENT_SET_SCREEN_TO_DEFAULT = networkObject.RegisterRPC(ClientSetScreenToDefault);
    }

    /// <summary>
    /// The guards run in order: a full display, a non-server caller, then a check in progress. Each
    /// accepted key is broadcast and also applied locally so the server's own slots update. For
    /// example, with 4 filters the fourth key brings Count to 4 and starts CheckCode.
    /// </summary>
    public void EnterKey(int key)
    {
        if (data.enteredCodes.Count >= this.enteredFilters.Length)
            return;

        if (this.networkObject == null || this.networkObject.IsServer() == false)
            return;

        if (bProcessing == true)
            return;

        data.enteredCodes.Add(key);

        networkObject.SendRPC(RPC_CLIENT_CODE_ENTERED_CHANGED, true, RPCRecievers.All, data.SerializeNonAlloc());

        OnCodeEnteredChanged(data.enteredCodes);

        if (data.enteredCodes.Count >= this.enteredFilters.Length)
        {
            StartCoroutine(CheckCode());
        }
    }

    /// <summary>
    /// Empties the list and broadcasts it, so every client blanks its digit slots; only the server
    /// does this.
    /// </summary>
    private void ResetDisplay()
    {
        if (this.networkObject == null || this.networkObject.IsServer() == false)
            return;

        data.enteredCodes.Clear();

        networkObject.SendRPC(RPC_CLIENT_CODE_ENTERED_CHANGED, true, RPCRecievers.All, data.SerializeNonAlloc());

        OnCodeEnteredChanged(data.enteredCodes);
    }

    /// <summary>
    /// The one-second wait leaves the full entry visible before it is checked. For example, code
    /// {2,9,7,4} against entry {2,9,1,4} fails at i = 2 and breaks out of the loop.
    /// </summary>
    private IEnumerator CheckCode()
    {
        bProcessing = true;

        // Add a delay for the players to see what they entered before erasing
        yield return new WaitForSeconds(1.0f);

        // Starts true and is cleared by either a length mismatch or the first unequal digit.
        bool bCodeMatched = true;

        // Check that they match length
        if (this.code.Length != data.enteredCodes.Count)
            bCodeMatched = false;

        // Check each value
        if (bCodeMatched == true)
        {
            for (int i = 0; i < this.code.Length; ++i)
            {
                if (this.code[i] != data.enteredCodes[i])
                {
                    bCodeMatched = false;
                    break;
                }
            }
        }

        // Reset number display
        ResetDisplay();

        // If code matched, do the cutscene, otherwise display bad material
        if (bCodeMatched == true)
        {
            // Unity runs the returned IEnumerator as a nested coroutine, so CheckCode ends only
            // after the whole cutscene.
            yield return OnCodeCorrect();
        }
        else
        {
            // Sets the wrong material and plays the wrong sound on every client; the slots have
            // already been cleared just above.
            networkObject.SendRPC(RPC_CLIENT_SET_SCREEN_TO_WRONG, RPCRecievers.All);

            // Keep it on screen for set time before resetting
            yield return new WaitForSeconds(2.0f);

            // Cleared before the default screen is restored, so keys are accepted again from this
            // point.
            bProcessing = false;
            networkObject.SendRPC(RPC_CLIENT_SET_SCREEN_TO_DEFAULT, RPCRecievers.All);
        }
    }

    /// <summary>
    /// The nearby players are gathered once at the start and keep that list for the whole sequence.
    /// The order is: focus on the screen camera and wait its duration plus 1s, show the completed
    /// screen, wait 2s, focus on the button camera and wait its duration plus 1s, switch on the
    /// GUID objects, wait 2s, then return each camera to its player.
    /// </summary>
    private IEnumerator OnCodeCorrect()
    {
        List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
        Vector3 pcPosition = this.transform.position;
        List<PlayerController> controllersNear = new List<PlayerController>();

        for (int i = 0; i < playerControllers.Count; ++i)
        {
            PlayerController playerController = playerControllers[i];
            // Unity's bool conversion treats destroyed objects as false, so those entries are
            // skipped.
            if (playerController == false)
                continue;

            Transform playerTransform = playerController.GetPlayerTransform();
            if (playerTransform == false)
                continue;

            // Check distance
            if (Vector3.Distance(pcPosition, playerTransform.position) > this.playerCutsceneRadius)
                continue;

            controllersNear.Add(playerController);
        }

        // If no screen camera is set, the focus step is skipped and the following wait becomes
        // zero seconds.
        if (toScreenCamera)
        {
            for (int i = 0; i < controllersNear.Count; ++i)
            {
                if (controllersNear[i])
                    controllersNear[i].SetOwnerCameraFocus(toScreenCamera, true);
            }
        }

        // First wait for the camera focus
        yield return new WaitForSeconds(toScreenCamera ? toScreenCamera.GetDuration() : 0.0f);

        // Add an extra wait time
        yield return new WaitForSeconds(1.0f);

        networkObject.SendRPC(RPC_CLIENT_SET_SCREEN_TO_COMPLETED, true, RPCRecievers.AllExcludingOwner);

        yield return new WaitForSeconds(2.0f);

        if (toButtonCamera)
        {
            for (int i = 0; i < controllersNear.Count; ++i)
            {
                if (controllersNear[i])
                    controllersNear[i].SetOwnerCameraFocus(toButtonCamera, true);
            }
        }

        // First wait for the camera focus
        yield return new WaitForSeconds(toButtonCamera ? toButtonCamera.GetDuration() : 0.0f);

        // Add an extra wait time
        yield return new WaitForSeconds(1.0f);

        // Turn on the wobbly set objects
        if (Guid.TryParse(this.wobblySetOnGUID, out Guid cutsceneToggleGUID) == true)
        {
            // Every component registered under the GUID that carries an IWobblySetBool gets
            // Set(true), for example LabRobotArm, which raises its arm; a null list skips this
            // step.
            List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(cutsceneToggleGUID);
            if (guidComponents != null)
            {
                for (int i = 0; i < guidComponents.Count; ++i)
                {
                    IWobblySetBool wobblySetBool = guidComponents[i].GetComponent<IWobblySetBool>();
                    if (wobblySetBool != null)
                        wobblySetBool.Set(true);
                }
            }
        }

        // Wait before releasing
        yield return new WaitForSeconds(2.0f);

        // Reset button cutscene
        for (int i = 0; i < controllersNear.Count; ++i)
        {
            if (controllersNear[i])
                controllersNear[i].SetOwnerCameraFocusPlayer();
        }
    }

    /// <summary>
    /// The first loop draws a digit mesh in min(Count, slot count) slots, and the second loop
    /// blanks the rest. For example, with 4 slots and entry {2,9}, slots 0 and 1 get numDecals[2]
    /// and numDecals[9], and slots 2 and 3 get null.
    /// </summary>
    private void OnCodeEnteredChanged(List<int> enteredCodes)
    {
        int i = 0;

        int numEntered = enteredCodes.Count > this.enteredFilters.Length ? this.enteredFilters.Length : enteredCodes.Count;
        for (; i < numEntered; ++i)
        {
            this.enteredFilters[i].sharedMesh = this.numDecals[enteredCodes[i]];
        }

        for (; i < this.enteredFilters.Length; ++i)
        {
            this.enteredFilters[i].sharedMesh = null;
        }
    }

    /// <summary>
    /// Clients replace their list with the server's serialized bytes, then redraw their slots.
    /// </summary>
    private void ClientCodeEnteredChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        this.data.Deserialize(reader.ReadBytesAndSize());

        OnCodeEnteredChanged(data.enteredCodes);
    }

    /// <summary>
    /// The sharedMaterials getter returns a copy of the array, so it is edited and then assigned
    /// back for the change to take effect.
    /// </summary>
    private void ClientSetScreenToDefault(HawkNetReader reader, HawkRPCInfo info)
    {
        if (pcScreenRenderer)
        {
            Material[] materials = pcScreenRenderer.sharedMaterials;
            materials[materialIndex] = this.defaultMaterial;
            pcScreenRenderer.sharedMaterials = materials;
        }
    }

    private void ClientSetScreenToWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (pcScreenRenderer)
        {
            Material[] materials = pcScreenRenderer.sharedMaterials;
            materials[materialIndex] = this.wrongMaterial;
            pcScreenRenderer.sharedMaterials = materials;
        }

        // The sound plays only when an FMOD event path is set.
        if (!string.IsNullOrEmpty(wrongSound))
            RuntimeManager.PlayOneShot(wrongSound, transform.position);
    }

    private void ClientSetScreenToCompleted(HawkNetReader reader, HawkRPCInfo info)
    {
        if (pcScreenRenderer)
        {
            Material[] materials = pcScreenRenderer.sharedMaterials;
            materials[materialIndex] = this.completedMaterial;
            pcScreenRenderer.sharedMaterials = materials;
        }

        if (!string.IsNullOrEmpty(completeSound))
            RuntimeManager.PlayOneShot(completeSound, transform.position);
    }

    /// <summary>
    /// Draws the cutscene radius in the editor so the players it will pick up can be judged.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(this.transform.position, this.playerCutsceneRadius);
    }
}
