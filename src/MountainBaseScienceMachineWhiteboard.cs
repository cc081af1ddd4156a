/*
 * Draws queue entry i on row i. A row's root is active only while the queue has an entry at that
 * index. Each mesh filter takes the mesh whose science value matches the package's liquid, ore or
 * vegetable. A null queue hides every row, and queue entries past the last row are not drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws the queued formulas, one per row from the top: the liquid, ore and vegetable meshes of each.
/// Rows past the end of the queue are hidden.
/// </summary>
[DisallowMultipleComponent]
public class MountainBaseScienceMachineWhiteboard : MonoBehaviour
{
    [Serializable]
    public class Row
    {
        public GameObject root;
        public MeshFilter liquidFilter;
        public MeshFilter oreFilter;
        public MeshFilter vegitableFilter;
    }

    [SerializeField]
    private Row[] rows;
    [SerializeField]
    private List<ScienceLiquidMeshData> liquidMeshDatas;
    [SerializeField]
    private List<ScienceOreMeshData> oreMeshDatas;
    [SerializeField]
    private List<ScienceVegitableWhiteboardData> vegitableMeshDatas;

    public void SetScience(ScienceWhiteboardQueue queue)
    {
        if (rows == null)
        {
            return;
        }

        for (int i = 0; i < rows.Length; i++)
        {
            Row row = rows[i];
            // Example: with three rows and two queued packages, rows 0 and 1 show packages 0 and
            // 1, and row 2 gets null and is hidden.
            SciencePackage package = queue != null && i < queue.data.Count ? queue.data[i] : null;
            if (row.root)
            {
                row.root.SetActive(package != null);
            }

            // Hidden rows keep the meshes they last had; only rows with a package are updated.
            if (package == null)
            {
                continue;
            }

            // Each lookup takes the first entry whose science matches. A missing filter or mesh
            // list leaves that part of the row unchanged.
            if (row.liquidFilter && liquidMeshDatas != null)
            {
                row.liquidFilter.sharedMesh = liquidMeshDatas.Find(x => x.science == package.scienceLiquid).mesh;
            }

            if (row.oreFilter && oreMeshDatas != null)
            {
                row.oreFilter.sharedMesh = oreMeshDatas.Find(x => x.science == package.scienceOre).mesh;
            }

            if (row.vegitableFilter && vegitableMeshDatas != null)
            {
                row.vegitableFilter.sharedMesh = vegitableMeshDatas.Find(x => x.science == package.scienceVegitable).mesh;
            }
        }
    }
}
