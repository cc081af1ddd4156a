using FMODUnity;
using UnityEngine;

/// <summary>
/// The bell rung when a new burger order is shown.
/// </summary>
public class BurgerBell : MonoBehaviour
{
    [SerializeField, EventRef]
    private string bellSound;

    public void PlayBurgerBell()
    {
        if (!string.IsNullOrEmpty(bellSound))
        {
            RuntimeManager.PlayOneShot(bellSound, transform.position);
        }
    }
}
