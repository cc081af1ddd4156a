/*
 * Base for one selectable respawn choice that a RespawnSystem holds under an index. Respawning and
 * availability requests do nothing until SetRespawnSystem has supplied a system. Subclasses decide
 * how the player is respawned and where the point lies.
 */
using UnityEngine;

[DisallowMultipleComponent]
public abstract class RespawnOption : MonoBehaviour
{
    [SerializeField]
    protected string title = "Default";

    [SerializeField]
    protected Sprite respawnSprite;

    protected RespawnSystem respawnSystem;

    protected int index;

    public void RespawnPlayer(BaseGamemode gamemode, PlayerController playerController)
    {
        // A respawn request arriving before any system is set is dropped without calling the
        // subclass.
        if (!(respawnSystem == null))
        {
            OnRespawnPlayer(gamemode, playerController);
        }
    }

    protected abstract void OnRespawnPlayer(BaseGamemode gamemode, PlayerController playerController);

    public void MakeAvaliable(PlayerController playerController)
    {
        if (respawnSystem)
        {
            respawnSystem.MakeAvaliable(this, playerController);
        }
    }

    public void MakeUnavaliable(PlayerController playerController)
    {
        if (respawnSystem)
        {
            respawnSystem.MakeUnavaliable(this, playerController);
        }
    }

    /// <summary>
    /// Stores the slot number that GetIndex reports and the system that availability changes are
    /// forwarded to.
    /// </summary>
    public void SetRespawnSystem(int index, RespawnSystem respawnSystem)
    {
        this.index = index;
        this.respawnSystem = respawnSystem;
    }

    public string GetTitle()
    {
        return title;
    }

    public int GetIndex()
    {
        return index;
    }

    public Sprite GetRespawnSprite()
    {
        return respawnSprite;
    }

    public abstract Vector3 GetRespawnPointPosition();
}
