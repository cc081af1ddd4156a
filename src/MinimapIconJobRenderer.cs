/*
 * Per-render inputs: thread data, local player id, camera angles, the view-projection matrix and
 * its inverse.
 */
using UnityEngine;

internal struct MinimapIconJobRenderer
{
    public MinimapThreadData threadData;
    public int localplayerid;
    public Vector3 cameraEulers;
    public Matrix4x4 matrixVP;
    public Matrix4x4 inverseMatrixVP;
    public bool bUseClampingMinimap;
}
