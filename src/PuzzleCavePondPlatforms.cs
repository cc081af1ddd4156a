/*
 * Raises platforms one by one in array order: each Set or Toggle call ignores its bool and toggles
 * the next platform in orderPlatforms.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleCavePondPlatforms : MonoBehaviour, IWobblySetBool
{
    [SerializeField]
    private PuzzleCavePondPlatform[] orderPlatforms;

    /// <summary>
    /// Index of the next platform; once it reaches the array length, further calls do nothing.
    /// </summary>
    private int orderid;

    // IWobblySetBool
    public void Set(bool bValue)
    {
        Toggle();
    }

    public void Toggle()
    {
        if (orderPlatforms == null)
        {
            return;
        }

        if (orderid >= orderPlatforms.Length)
        {
            return;
        }

        PuzzleCavePondPlatform platform = orderPlatforms[orderid++];
        if (platform)
        {
            platform.Toggle();
        }
    }
};
