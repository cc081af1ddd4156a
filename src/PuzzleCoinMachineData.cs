/*
 * Inspector-editable pairing of a display mesh with a network behaviour prefab.
 */
using System;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class PuzzleCoinMachineData
{
    public Mesh displayMesh;
    public HawkNetworkBehaviour puzzlePrefab;
}
