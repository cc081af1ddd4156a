/*
 * Inspector-editable pairing of a MeshRenderer with its MeshFilter as one entry.
 */
using System;
using UnityEngine;

[Serializable]
public class PuzzleCoinMachineDisplay
{
    public MeshRenderer renderer;
    public MeshFilter meshFilter;
}
