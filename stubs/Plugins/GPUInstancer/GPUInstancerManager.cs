// Stand-in for the GPU Instancer plug-in's managers and prototypes (the plug-in is not here; nothing is drawn): holders
// of their settings. A manager is initialised as soon as it is enabled, as there is nothing to prepare for drawing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GPUInstancer
{
    [Serializable]
    public class GPUInstancerCameraData
    {
        public Camera mainCamera;
        public bool renderOnlySelectedCamera;
    }

    public abstract class GPUInstancerManager : MonoBehaviour
    {
        public List<GPUInstancerPrototype> prototypeList = new List<GPUInstancerPrototype>();
        public GPUInstancerCameraData cameraData = new GPUInstancerCameraData();
        public bool autoSelectCamera = true;
        public bool isInitialized;
        // Whether this manager may do its costly per-frame work this frame (set by the game's scheduler).
        public bool bUpdateExpensive = true;

        public void SetCamera(Camera camera) => cameraData.mainCamera = camera;

        protected virtual void OnEnable()
        {
            isInitialized = true;
        }

        protected virtual void OnDisable()
        {
            isInitialized = false;
        }
    }

    public class GPUInstancerTreeManager : GPUInstancerManager
    {
    }

    public class GPUInstancerPrefabManager : GPUInstancerManager
    {
    }

    public class GPUInstancerDetailManager : GPUInstancerManager
    {
        // The detail cells are filled together with the initialisation (there are none to compute here).
        public bool bHasFilledCells;

        protected override void OnEnable()
        {
            base.OnEnable();
            bHasFilledCells = true;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            bHasFilledCells = false;
        }
    }

    public class GPUInstancerPrototype : ScriptableObject
    {
    }

    public class GPUInstancerPrefabPrototype : GPUInstancerPrototype
    {
    }

    public class GPUInstancerDetailPrototype : GPUInstancerPrototype
    {
        public Texture prototypeTexture;
        public Color detailHealthyColor = Color.white;
        public Color detailDryColor = Color.white;
        public Color windWaveTintColor = Color.white;
    }
}
