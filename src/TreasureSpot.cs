/*
 * Makes a buried treasure spot that registers with TreasureSpotManager, shows a minimap icon to
 * chosen players and can be dug once. The server picks a random icon offset and sends it with a
 * radius, and each peer builds the icon from those values in ClientSetMapOffset. Dig forwards a
 * request to the server, where ServerDig checks the digger and the range and marks the spot dug.
 * ServerDig then spawns a treasure prefab carrying the configured rewards, tells the other peers
 * through ClientDug, and destroys the spot a second later. Visibility is a per-player mask that is
 * kept before the icon exists and applied when the icon is created.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[ExecuteInEditMode, ExecuteAlways]
public class TreasureSpot : HawkNetworkBehaviour
{
    /// <summary>
    /// Raised when the spot is marked dug: on the server in ServerDig and on the other peers in
    /// ClientDug.
    /// </summary>
    public System.Action onDug;

    [SerializeField]
    private Sprite minimapIconSprite;
    [SerializeField]
    private TreasureDug[] treasureDugPrefabs;
    [SerializeField]
    private TreasureDug[] treasureDugPrefabs_Special;
    [SerializeField]
    private TreasureDugReward[] dugRewards;
    private byte RPC_CLIENT_SET_MAP_OFFSET = 0;
    private byte RPC_SERVER_DIG;
    private byte RPC_CLIENT_DUG;


    /// <summary>
    /// A random point in the unit circle, scaled by 0.8. Only the server's value ends up in use,
    /// because SetTreasureRadius sends it and clients overwrite their own value when it arrives.
    /// </summary>
    private Vector2 mapOffset;

    private MinimapIcon minimapIcon = null;

    private bool bDigged = false;

    /// <summary>
    /// Bit mask of the players allowed to see the icon; it starts with none.
    /// </summary>
    private PlayerVisibility visibility = PlayerVisibility.None;

    protected override void Awake()
    {
        base.Awake();
        mapOffset = UnityEngine.Random.insideUnitCircle * 0.8f;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MAP_OFFSET = networkObject.RegisterRPC(ClientSetMapOffset);
        RPC_SERVER_DIG = networkObject.RegisterRPC(ServerDig);
        RPC_CLIENT_DUG = networkObject.RegisterRPC(ClientDug);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if(UnitySingleton<TreasureSpotManager>.Instance)
        {
            // Registering makes the spot visible to nearest-spot searches; OnDestroy removes it
            // again.
            UnitySingleton<TreasureSpotManager>.Instance.Assign(this);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if(UnitySingleton<TreasureSpotManager>.InstanceExists)
        {
            UnitySingleton<TreasureSpotManager>.Instance.Unassign(this);
        }
    }

    public void Show(PlayerController playerController)
    {
        PlayerVisibility mask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        // Show ORs in the player's bit and Hide clears it, so other players' visibility is left
        // alone.
        visibility |= mask;
        if(minimapIcon)
        {
            minimapIcon.SetVisibility(visibility);
        }
    }

    public void Hide(PlayerController playerController)
    {
        PlayerVisibility mask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        visibility &= ~mask;
        if(minimapIcon)
        {
            minimapIcon.SetVisibility(visibility);
        }
    }

    public void ShowAll()
    {
        // ShowAll and HideAll replace the whole mask instead of changing one bit.
        visibility = PlayerVisibility.All;
        if(minimapIcon)
        {
            minimapIcon.SetVisibility(visibility);
        }
    }

    public void HideAll()
    {
        visibility = PlayerVisibility.None;
        if(minimapIcon)
        {
            minimapIcon.SetVisibility(visibility);
        }
    }

    public void Dig(PlayerController playerController)
    {
        if(networkObject is null)
        {
            return;
        }

        // Any peer may ask to dig; the server decides in ServerDig.
        networkObject.SendRPC(RPC_SERVER_DIG, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }

    public void SetTreasureRadius(float radius)
    {
        if(networkObject != null && networkObject.IsServer())
        {
            // Only the server sends this, carrying its own offset, so every peer places the icon
            // in the same spot.
            networkObject.SendRPC(RPC_CLIENT_SET_MAP_OFFSET, true, RPCRecievers.ServerAndOthers, radius, mapOffset);
        }
    }

    private void ServerDig(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!networkObject.IsServer())
        {
            return;
        }

        // A spot can only be dug once; later requests are dropped.
        if(bDigged)
        {
            return;
        }

        PlayerController digger = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if(digger)
        {
            // The sender must own the digger it names, so requests that name another peer's player
            // are dropped.
            if(digger.networkObject.GetOwner() == info.sender)
            {
                Transform digTransform = digger.GetPlayerTransform();
                if(digTransform)
                {
                    // The digger must stand within 8.5 units of the spot's centre.
                    float maxDistance = 8.5f;
                    if(Vector3.Distance(transform.position, digTransform.position) <= maxDistance)
                    {
                        // Set before anything else, so GetNearestTreasureSpot skips this spot
                        // straight away.
                        bDigged = true;
                        onDug?.Invoke();

                        //1. Spawn Loot
                        bool bSpecial = IsRewardsAreSpecial();

                        // Rewards that contain a museum artifact use the special prefab set.
                        TreasureDug[] prefabs = null;
                        if(bSpecial)
                        {
                            prefabs = treasureDugPrefabs_Special;
                        }
                        else
                        {
                            prefabs = treasureDugPrefabs;
                        }

                        // A null or empty array spawns nothing.
                        if(prefabs != null && prefabs.Length > 0)
                        {
                            // The integer Random.Range excludes its upper bound, so any index in
                            // the array can be picked.
                            TreasureDug treasureDug = prefabs[UnityEngine.Random.Range(0, prefabs.Length)];
                            if(treasureDug)
                            {
                                // Flattening the direction to the horizontal makes the loot face
                                // the digger without tilting.
                                Vector3 characterDir = digTransform.position - transform.position;
                                characterDir.y = 0.0f;
                                Quaternion rotation = Quaternion.LookRotation(characterDir, Vector3.up);

                                // The notice to clients and the delayed destroy happen only inside
                                // the spawn callback.
                                NetworkPrefab.SpawnNetworkPrefab(treasureDug.gameObject, (x) =>
                                {
                                    if(x is TreasureDug spawnedTreasureDug)
                                    {
                                        // Rewards are handed over through a virtual method, so
                                        // subclasses can change how they reach the spawned object.
                                        SetTreasureDugRewards(spawnedTreasureDug, dugRewards);
                                    }

                                    //2. Ask Client to Dig effect.
                                    networkObject.SendRPC(RPC_CLIENT_DUG, RPCRecievers.Others);

                                    //3. Now Destroy the object after delay.
                                    networkObject.Destroy(1.0f);
                                },
                                transform.position, rotation, null, false, true, false, true);
                            }
                        }
                    }
                }
            }
        }
    }

    protected virtual void SetTreasureDugRewards(TreasureDug treasureDug, TreasureDugReward[] rewards)
    {
        treasureDug.SetRewards(rewards);
    }

    private void ClientSetMapOffset(HawkNetReader reader, HawkRPCInfo info)
    {
        // The icon is built only once; a second offset message only logs an error.
        if(!minimapIcon)
        {
            float radius = reader.ReadSingle();
            mapOffset = reader.ReadVector2();

            //Setup Minimap Icon
            GameObject child = new GameObject("MinimapIcon");
            child.transform.parent = transform;
            // The offset scales with the radius in local space. An offset of (0.5, -0.2) with a
            // radius of 10 gives (5, 0, -2).
            child.transform.localPosition = new Vector3(mapOffset.x, 0.0f, mapOffset.y) * radius;
            child.transform.localRotation = Quaternion.identity;
            minimapIcon = child.gameObject.AddComponent<MinimapIcon>();

            //Set Icon
            minimapIcon.SetIcon(minimapIconSprite, MinimapCategory.Gameplay);
            //Set Icon Size
            minimapIcon.SetIconScaleToRadius(radius);
            // Applies any visibility that was set before the icon existed.
            minimapIcon.SetVisibility(visibility);
            minimapIcon.SetUseCameraRotation(false);
        }
        else
        {
            Debug.LogError("You've already set the radius");
        }
    }

    private void ClientDug(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already marked itself dug in ServerDig.
        if(networkObject.IsServer())
        {
            return;
        }

        bDigged = true;
        onDug?.Invoke();
    }

    private bool IsRewardsAreSpecial()
    {
        // The rewards count as special when any reward prefab carries a MuseumArtifact component.
        if(dugRewards != null)
        {
            for(int i = 0; i < dugRewards.Length; i++)
            {
                if(dugRewards[i].dynamicObjectPrefab)
                {
                    MuseumArtifact museumArtifact = dugRewards[i].dynamicObjectPrefab.gameObject.GetComponent<MuseumArtifact>();
                    if(museumArtifact)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    public bool HasBeenDug()
    {
        return bDigged;
    }

    public void SetRewards(TreasureDugReward[] dugRewards)
    {
        // Replaces the rewards used by the next successful dig.
        this.dugRewards = dugRewards;
    }
}
