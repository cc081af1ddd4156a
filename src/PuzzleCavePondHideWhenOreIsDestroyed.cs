/*
 * Deactivates this GameObject when the assigned ore fires its destroy callback, after checking
 * that this component still exists.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleCavePondHideWhenOreIsDestroyed : MonoBehaviour
{
    [SerializeField] private MineBreakableOre ore;

    private void Start()
    {
        if (ore)
        {
            ore.onDestroy.AddCallback(OnOreDestroyed);
        }
    }

    private void OnOreDestroyed(HawkNetworkBehaviour ore)
    {
        if (this && gameObject)
        {
            gameObject.SetActive(false);
        }
    }
}
