using UnityEngine;

/// <summary>
/// How far the gameplay camera draws one layer. GameplayCameraLayerCullingData keeps one per layer.
/// </summary>
[System.Serializable]
public class CameraCullingLayer
{
    /// <summary>
    /// A single layer, picked by its index.
    /// </summary>
    [System.Serializable]
    public class SingleLayer
    {
        [SerializeField]
        private int layerIndex;

        public int LayerIndex
        {
            get { return layerIndex; }
        }

        public void Set(int layerIndex)
        {
            this.layerIndex = layerIndex;
        }
    }

    public SingleLayer layer = new SingleLayer();

    [Tooltip("Draw distance of this layer; zero or less draws it as far as the camera's maximum")]
    public float distance;

    [Tooltip("Whether the distance is scaled by the render distance setting")]
    public bool bUseRenderDistance;
}
