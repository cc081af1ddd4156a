// Stand-in for UnityEngine.Rendering.PostProcessing (Post Processing Stack v2 package): holders of what is set on them;
// no effect is rendered. PostProcessLayer.bEffectsDirty is the flag the game's copy of the package adds.
using System;
using UnityEngine;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed partial class PostProcessProfile : ScriptableObject
    {
    }

    public sealed partial class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
    }

    [Serializable]
    public sealed partial class SubpixelMorphologicalAntialiasing
    {
        public enum Quality { Low, Medium, High }

        public Quality quality = Quality.High;
    }

    public sealed partial class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, SubpixelMorphologicalAntialiasing = 2, TemporalAntialiasing = 3 }

        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode = Antialiasing.None;
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();
        public bool bEffectsDirty = true;

        // No temporal effect keeps a history here, so there is nothing to reset.
        public void ResetHistory()
        {
        }
    }
}
