using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Speech bubbles of a character or NPC. It plays lines on this peer only; callers that need
/// everyone to see them send their own RPC. The bubble (NPCDialog) below it is copied once per
/// possible local player, each copy drawn only for that player's camera, and every line is played
/// on all of them.
/// </summary>
[DisallowMultipleComponent]
public class PlayerNPCDialog : MonoBehaviour
{
    private List<NPCDialog> dialogs = new List<NPCDialog>();

    private Object lastCaller;

    private void Awake()
    {
        GetComponentsInChildren(true, dialogs);

        if (dialogs.Count > 0)
        {
            NPCDialog template = dialogs[0];
            for (int i = dialogs.Count; i < GameInstance.GetMaxAllowedLocalPlayers(); i++)
            {
                dialogs.Add(Instantiate(template, template.transform.parent));
            }
        }

        for (int i = 0; i < dialogs.Count; i++)
        {
            dialogs[i].AssignPlayerID(i);
        }
    }

    /// <summary>
    /// Plays the dialog asset's lines. A missing asset or one without lines plays nothing.
    /// </summary>
    /// <param name="caller">Remembered as the last caller, see GetLastCaller</param>
    public void PlayDialog(NPCDialogScriptableObject dialog, NPCDialogType dialogType = NPCDialogType.Normal, bool bClearPrevious = true, Object caller = null)
    {
        if (!dialog || dialog.GetDialogLines() == null)
        {
            return;
        }

        PlayDialog(dialog.GetDialogLines(), dialogType, bClearPrevious, caller);
    }

    public void PlayDialog(IList<NPCDialogLineData> dialog, NPCDialogType dialogType = NPCDialogType.Normal, bool bClearPrevious = true, Object caller = null)
    {
        lastCaller = caller;

        for (int i = 0; i < dialogs.Count; i++)
        {
            if (dialogs[i])
            {
                dialogs[i].PlayDialog(dialog, dialogType, bClearPrevious);
            }
        }
    }

    public bool IsPlayingDialog()
    {
        for (int i = 0; i < dialogs.Count; i++)
        {
            if (dialogs[i] && dialogs[i].IsDialogPlaying())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The caller of the latest PlayDialog, so a trigger can tell its own dialog from another's.
    /// </summary>
    public Object GetLastCaller()
    {
        return lastCaller;
    }
}
