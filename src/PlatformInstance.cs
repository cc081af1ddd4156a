/*
 * Keeps one persistent platform object alive across scene loads and maps local player slots to
 * Rewired players. Instance lazily builds a GameObject carrying the component type in
 * platformType. Adding that component runs Awake at once, which drops duplicates, calls the
 * overridable Initialize and stores the singleton. Once the live instance is destroyed or the
 * application quits, no new one is created.
 */
using Rewired;
using UnityEngine;

public class PlatformInstance : MonoBehaviour
{
    /// <summary>
    /// Component type that TouchInstance creates; if it does not derive from PlatformInstance, the
    /// as-cast leaves _instance null.
    /// </summary>
    private static System.Type platformType = typeof(SteamPlatformInstance);

    private static PlatformInstance _instance;
    private static bool bApplicationQuitting = false;

    public static PlatformInstance Instance
    {
        get
        {
            TouchInstance();
            return _instance;
        }
    }

    public static void TouchInstance()
    {
        // Unity's bool conversion treats a destroyed instance as missing, so a new one is built
        // unless quitting has been flagged.
        if (!_instance && !bApplicationQuitting)
        {
            GameObject gameObject = new GameObject(platformType.Name);
            DontDestroyOnLoad(gameObject);
            _instance = gameObject.AddComponent(platformType) as PlatformInstance;
        }
    }

    public static bool InstanceExists { get { return _instance; } }

    //rewired

    private Player[] localidPlayers;

    #region Virtual rewired functions

    protected virtual void Awake()
    {
        if (_instance && _instance != this)
        {
            Debug.LogWarning("Destroying duplicate PlatformInstance");
            Destroy(this.gameObject);
            return;
        }

        Initialize();

        _instance = this;
        DontDestroyOnLoad(this.gameObject);
    }

    protected virtual void Initialize()
    {
        // One slot per Rewired player; slot i starts as Rewired player i, and
        // SetRewiredPlayerByLocalID can remap it later.
        localidPlayers = new Player[ReInput.players.playerCount];
        for (int i = 0; i < localidPlayers.Length; i++)
        {
            SetRewiredPlayerByLocalID(i, ReInput.players.GetPlayer(i));
        }
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void Update()
    {
    }

    protected virtual void OnDestroy()
    {
        // Clean up resources:
        // GOTCHA: check for equality because Unity calls OnDestroy when exiting edit mode even if the instance was not assigned
        if (_instance == this)
        {
            // Flagging quit here stops Instance from recreating the object after the live one is
            // torn down.
            bApplicationQuitting = true;
            Cleanup();
        }
    }

    protected virtual void Cleanup()
    {
    }

    protected virtual void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }

    #endregion Virtual rewired functions

    public void SetRewiredPlayerByLocalID(int localid, Player player)
    {
        if (localid < 0 || localid >= localidPlayers.Length)
            return;
        localidPlayers[localid] = player;
    }

    public Player GetRewiredPlayerByLocalID(int localid)
    {
        if (localid < 0 || localid >= localidPlayers.Length)
            return null;
        return localidPlayers[localid];
    }

    public int GetLocalIDFromRewiredPlayer(Player player)
    {
        if (player == null)
            return -1;
        // Returns the first matching slot; -1 means the player is null or not mapped.
        for (int i = 0; i < localidPlayers.Length; i++)
        {
            if (localidPlayers[i] == player)
                return i;
        }
        return -1;
    }
}
