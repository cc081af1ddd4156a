/*
 * Per-tree inspector flag that code outside the class reads through IsAllowedToCombine.
 */
using UnityEngine;

public class WobblyTree : MonoBehaviour
{
    [SerializeField]
    [Tooltip("Should be combined using low detail when far")]
    private bool bAllowCombining = false;

    public bool IsAllowedToCombine()
    {
        return bAllowCombining;
    }
}
