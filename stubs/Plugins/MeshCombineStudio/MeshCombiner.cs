// Stand-in for the Mesh Combine Studio plug-in's MeshCombiner (the plug-in is not here; nothing is drawn): holds its
// job settings; a combine has no meshes to merge, so it is ready at once and raises OnCombiningReady.
using System;
using UnityEngine;

namespace MeshCombineStudio
{
    public class MeshCombineJobManager
    {
        public enum CombineJobMode
        {
            CombinePerFrame = 1
        }
    }

    public class MeshCombiner : MonoBehaviour
    {
        [Serializable]
        public class JobSettings
        {
            public MeshCombineJobManager.CombineJobMode combineJobMode;
            public bool useMultiThreading = true;
            public bool useMainThread = true;
        }

        public JobSettings jobSettings = new JobSettings();

        public event Action OnCombiningReady;

        public void InitMeshCombineJobManager()
        {
        }

        public void CombineAll()
        {
            OnCombiningReady?.Invoke();
        }

        public void DestroyCombinedObjects()
        {
        }
    }
}
