/*
 * A per-icon minimap record: world position and yaw, sprite UV rectangle, visibility masks,
 * category, scale with per-player offsets, and draw order.
 */
using UnityEngine;

public struct MinimapIconData
{
    public Vector3 position;
    public float yRotation;
    public Vector4 spriteUV;
    /// <summary>
    /// PlayerVisibility holds one bit per player, so this field can name any subset of players.
    /// </summary>
    public PlayerVisibility playerVisibility;
    public MinimapCategory category;
    public PlayerVisibility clampedMinimap;
    public bool bUsingCameraRotation;
    public float iconScale;
    public bool bOverrideCategoryVisiblity;
    public float[] playerScaleOffsets;
    public int orderid;
    public bool bGlobalVisible;
}
