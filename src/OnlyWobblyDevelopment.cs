/*
 * Deactivates its own GameObject in Start, so the object is hidden once play begins.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class OnlyWobblyDevelopment : MonoBehaviour
{
    private void Start()
    {
        gameObject.SetActive(false);
    }
}
