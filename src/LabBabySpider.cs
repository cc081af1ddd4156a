/*
 * Makes a grabbable spider talk while held. Grabs and releases keep a hold count, and while a hand
 * holds it a coroutine picks a random dialog every few seconds and broadcasts its index so every
 * peer plays the same line. A grab on an original world dynamic object forces its replacement
 * instead of starting the loop.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(PlayerNPCDialog))]
public class LabBabySpider : HawkNetworkSubBehaviour, IGrabInteract
{
    /// <summary>
    /// PARAMS:
    /// 1) byte npcActorDialogIndex
    /// </summary>
    byte RPC_CLIENT_SET_DIALOG;

    /// <summary>
    /// Seconds of silence between lines; the timer resets on every frame a dialog is still playing,
    /// so a line ending at t=12 allows the next at t=17 at the earliest.
    /// </summary>
    private const float DialogInterval = 5;

    [SerializeField]
    private NPCDialogScriptableObject[] dialogs;

    int grabCount;

    Coroutine grabUpdateCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_DIALOG = networkObject.RegisterRPC(ClientSetDialog);
    }

    private void ClientSetDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerNPCDialog npcDialog = GetComponent<PlayerNPCDialog>();
        if (npcDialog)
        {
            byte npcActorDialogIndex = reader.ReadByte();
            // The index comes from the sender and indexes this peer's dialogs array, so all peers
            // need the same array order.
            npcDialog.PlayDialog(dialogs[npcActorDialogIndex], NPCDialogType.Normal, false);
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabCount++;

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
        }
        else
        {
            if (grabUpdateCoroutine == null)
            {
                grabUpdateCoroutine = StartCoroutine(GrabUpdate());
            }
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabCount--;
        // The loop stops only when the last hand lets go; with two hands holding, the first
        // release leaves the count at 1 and the loop running.
        if (grabCount <= 0)
        {
            if (grabUpdateCoroutine != null)
            {
                StopCoroutine(grabUpdateCoroutine);
                grabUpdateCoroutine = null;
            }
        }
    }

    private IEnumerator GrabUpdate()
    {
        float timer = Time.time;
        PlayerNPCDialog npcDialog = GetComponent<PlayerNPCDialog>();
        while (true)
        {
            yield return null;
            if (!npcDialog.IsPlayingDialog())
            {
                if (Time.time - timer >= DialogInterval)
                {
                    timer = Time.time;

                    // Integer Random.Range excludes the upper bound, so the index runs from 0 to
                    // Length-1 and is sent as a byte.
                    byte dialogIndex = (byte)UnityEngine.Random.Range(0, dialogs.Length);
                    networkObject.SendRPC(RPC_CLIENT_SET_DIALOG, RPCRecievers.All, dialogIndex);
                }
            }
            else
            {
                timer = Time.time;
            }
        }
    }

    public bool IsGrabable()
    {
        return true;
    }
}
