/*
 * Serializable pairing of a character sequence with a final-room floor piece.
 */
using System;

#region PUBLIC_API
[Serializable]
public struct SimonSaysSequence
{
    public char[] sequence;
    public PuzzleTempleFinalRoomFloorBit floorBit;
}
#endregion
