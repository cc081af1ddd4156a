/*
 * Switches a mesh filter between its intact and damaged shared meshes according to a damage flag.
 */
using System;
using UnityEngine;

[Serializable]
public class VehicleRoadDestructableMeshChange
{
    [SerializeField]
    private MeshFilter filter;

    [SerializeField]
    private Mesh fineMesh;

    [SerializeField]
    private Mesh damagedMesh;

    public void SetDamaged(bool bDamaged)
    {
        filter.sharedMesh = bDamaged ? damagedMesh : fineMesh;
    }
}
