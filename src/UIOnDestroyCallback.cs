/*
 * Passes this GameObject to onDestroyed when the component is destroyed.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class UIOnDestroyCallback : MonoBehaviour
{
    public Action<GameObject> onDestroyed;

    private void OnDestroy()
    {
        onDestroyed?.Invoke(this.gameObject);
    }
}
