// Stand-in for Rewired.InputManager (the input library is not here): the component that starts the input system.
// Once it has awoken ReInput is ready with playerCount players (the keyboard and mouse given to player 0) and a system
// player; when it is destroyed ReInput is no longer ready. playerCount stands for the editor data, which is not here.
// Like the component's default setting, it survives scene loads.
using UnityEngine;

namespace Rewired
{
    public class InputManager : MonoBehaviour
    {
        public int playerCount = 4;

        protected virtual void Awake()
        {
            if (ReInput.isReady)
            {
                return;
            }
            ReInput.Initialize(this);
            if (transform.parent == null)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        protected virtual void OnDestroy()
        {
            ReInput.Shutdown(this);
        }
    }
}
