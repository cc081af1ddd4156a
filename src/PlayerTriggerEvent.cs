/// <summary>
/// Raises serializable UnityEvents with the PlayerCharacter whose PlayerBody collider enters or
/// leaves this object's trigger collider. No per-character counting is done, so a character with
/// several PlayerBody colliders fires once per collider.
/// </summary>
[System.Serializable]
public class PlayerTriggerEventUnityEvent : UnityEngine.Events.UnityEvent<PlayerCharacter>
{
}

[UnityEngine.DisallowMultipleComponent]
public class PlayerTriggerEvent : UnityEngine.MonoBehaviour
{
    public PlayerTriggerEventUnityEvent onPlayerEntered;
    public PlayerTriggerEventUnityEvent onPlayerExited;

    /// <summary>
    /// Virtual hooks; an override that skips the base call stops the UnityEvent from being raised.
    /// </summary>
    protected virtual void OnPlayerEntered(PlayerCharacter playerCharacter)
    {
        onPlayerEntered?.Invoke(playerCharacter);
    }

    protected virtual void OnPlayerExited(PlayerCharacter playerCharacter)
    {
        onPlayerExited?.Invoke(playerCharacter);
    }

    /// <summary>
    /// Editor callback that forces the first Collider on this object into trigger mode, so the
    /// trigger messages below are delivered.
    /// </summary>
    private void OnValidate()
    {
        UnityEngine.Collider collider = GetComponent<UnityEngine.Collider>();
        if (collider)
        {
            collider.isTrigger = true;
        }
    }

    private void OnTriggerEnter(UnityEngine.Collider other)
    {
        // Looks only on the collider's own GameObject, not its parents, so other colliders of the
        // character don't count.
        PlayerBody playerBody = other.GetComponent<PlayerBody>();
        if (playerBody)
        {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
            if (playerCharacter)
            {
                OnPlayerEntered(playerCharacter);
            }
        }
    }

    private void OnTriggerExit(UnityEngine.Collider other)
    {
        PlayerBody playerBody = other.GetComponent<PlayerBody>();
        if (playerBody)
        {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
            if (playerCharacter)
            {
                OnPlayerExited(playerCharacter);
            }
        }
    }
}
