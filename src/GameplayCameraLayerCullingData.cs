/*
 * Keeps one CameraCullingLayer entry for each of Unity's 32 layers and lets the inspector edit
 * them. OnValidate enforces the size and fills any gaps.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "GameplayCameraLayerCullingData", menuName = "ScriptableObjects/Data/GameplayCameraLayerCullingData", order = 1)]
public class GameplayCameraLayerCullingData : ScriptableObject
{
    #region Members
    [SerializeField]
    private CameraCullingLayer[] cullingLayers = new CameraCullingLayer[32];
    #endregion

    #region Private Functions
    private void OnValidate()
    {
        // Resize truncates extra entries or pads with nulls to exactly 32. The loop then replaces
        // null slots with new entries and passes each slot's index i to its layer through Set, so
        // entry 5 stays bound to index 5 whatever edits were made.
        System.Array.Resize(ref cullingLayers, 32);

        for (int i = 0; i < cullingLayers.Length; i++)
        {
            CameraCullingLayer layerData = cullingLayers[i];

            if (layerData == null)
            {
                layerData = new CameraCullingLayer();
                cullingLayers[i] = layerData;
            }

            if (layerData != null)
            {
                layerData.layer.Set(i);
            }
        }
    }
    #endregion

    #region Public Functions
    public CameraCullingLayer[] GetCameraCullingLayers()
    {
        return cullingLayers;
    }
    #endregion
}
