/*
 * Holds the ordered list of dialog lines for an NPC conversation.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NPCDialogData", menuName = "ScriptableObjects/Dialog/NPCDialogData", order = 1)]
public class NPCDialogScriptableObject : ScriptableObject
{
    public NPCDialogLineData[] GetDialogLines() { return dialogLines; }
    
    // Private
    [SerializeField] private NPCDialogLineData[] dialogLines;
}
