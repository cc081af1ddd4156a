// Stand-in for the modding SDK's ModWobblyLife.ModGUIDComponent and ModGUIDComponentManager (the SDK is not here; no
// mod is loaded): a mod object's GUID, and the registry that announces each such component to the setup callbacks
// (those already awake when a callback is added, and every later one).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModWobblyLife
{
    public class ModGUIDComponent : MonoBehaviour
    {
        public string guid = Guid.NewGuid().ToString();
        private Action<ModGUIDComponent, Guid> onGuidChanged;

        protected virtual void Awake()
        {
            ModGUIDComponentManager.Instance.Register(this);
        }

        protected virtual void OnDestroy()
        {
            if (ModGUIDComponentManager.InstanceExists)
            {
                ModGUIDComponentManager.Instance.Unregister(this);
            }
        }

        public Guid GetGUID() => Guid.TryParse(guid, out Guid value) ? value : Guid.Empty;

        public void AddGuidChangedCallback(Action<ModGUIDComponent, Guid> callback) => onGuidChanged += callback;
    }

    public class ModGUIDComponentManager : MonoBehaviour
    {
        private static ModGUIDComponentManager instance;
        private readonly List<ModGUIDComponent> components = new List<ModGUIDComponent>();
        private Action<ModGUIDComponent> onSetup;

        public static bool InstanceExists => instance;

        // Made on first use and kept across scene loads.
        public static ModGUIDComponentManager Instance
        {
            get
            {
                if (!instance)
                {
                    GameObject gameObject = new GameObject(nameof(ModGUIDComponentManager));
                    DontDestroyOnLoad(gameObject);
                    instance = gameObject.AddComponent<ModGUIDComponentManager>();
                }
                return instance;
            }
        }

        public void AddSetupCallback(Action<ModGUIDComponent> callback)
        {
            onSetup += callback;
            components.RemoveAll(x => !x);
            foreach (ModGUIDComponent component in components.ToArray())
            {
                callback?.Invoke(component);
            }
        }

        public void RemoveSetupCallback(Action<ModGUIDComponent> callback) => onSetup -= callback;

        internal void Register(ModGUIDComponent component)
        {
            if (!components.Contains(component))
            {
                components.Add(component);
                onSetup?.Invoke(component);
            }
        }

        internal void Unregister(ModGUIDComponent component) => components.Remove(component);
    }
}
