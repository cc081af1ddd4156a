/*
 * One NPC dialog line: its text and whether it is normal or angry.
 */
using System;

[Serializable]
public struct NPCDialogLineData
{
    public string text;
    public NPCDialogLineType lineType;
}
