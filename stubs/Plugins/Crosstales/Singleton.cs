// Stand-in for Crosstales.Common.Util.Singleton<T> (the plug-in is not here): one live component of type T, found in
// the scene or made on a new object when asked for.
using UnityEngine;

namespace Crosstales.Common.Util
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T instance;

        public static T Instance => instance ? instance : CreateInstance();

        public static T GetRawInstance() => instance;

        public static T CreateInstance(bool searchExistingGameObject = true, bool deleteExistingInstance = false, bool dontDestroy = true)
        {
            if (deleteExistingInstance && instance)
            {
                Destroy(instance.gameObject);
                instance = null;
            }
            else if (searchExistingGameObject && !instance)
            {
                instance = FindObjectOfType<T>();
            }
            if (!instance)
            {
                instance = new GameObject(typeof(T).Name).AddComponent<T>();
            }
            if (dontDestroy)
            {
                DontDestroyOnLoad(instance.gameObject);
            }
            return instance;
        }

        protected virtual void Awake()
        {
            if (!instance)
            {
                instance = (T)this;
            }
        }

        protected virtual void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
