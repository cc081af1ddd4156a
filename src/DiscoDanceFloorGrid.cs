/*
 * Groups the tiles of one floor slot and passes their press and miss events upward with the
 * current network timestep attached. The slot owner sets the timings through Set and lights single
 * tiles by index. The server switches the whole grid on or off, applying the change locally and
 * sending it to clients by RPC. Switching on shows the tiles and showWhenActive objects and hides
 * the hideWhenActive ones; switching off does the reverse.
 */
using HawkNetworking;
using UnityEngine;

public class DiscoDanceFloorGrid : HawkNetworkSubBehaviour
{
    #region RPCs
    public delegate void DiscoGridTilePressed(DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, DiscoDanceFloorPressedState pressedState, ulong timestep);
    public delegate void DiscoGridTileMissed(DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, ulong timestep);

    public DiscoGridTilePressed onFloorTilePressed;
    public DiscoGridTileMissed onFloorTileMissed;

    private byte RPC_CLIENT_SET_GRID_ACTIVE;
    #endregion

    [SerializeField] private DiscoDanceFloorTile[] tiles;
    [SerializeField] private GameObject[] hideWhenActive;
    [SerializeField] private GameObject[] showWhenActive;

    #region HawkNetworkSubBehaviour oveerides
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_GRID_ACTIVE = networkObject.RegisterRPC(ClientSetGridActive);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        for (int i = 0; i < tiles.Length; ++i)
        {
            tiles[i].onTilePressed += OnTriggerEnterTile;
            tiles[i].onTileMissed += OnTileMissed;
        }
    }
    #endregion

    private void OnTileMissed(DiscoDanceFloorTile tile)
    {
        onFloorTileMissed?.Invoke(this, tile, HawkNetworkManager.DefaultInstance.GetTimestep());
    }

    private void OnTriggerEnterTile(DiscoDanceFloorTile tile, DiscoDanceFloorPressedState pressedState)
    {
        onFloorTilePressed?.Invoke(this, tile, pressedState, HawkNetworkManager.DefaultInstance.GetTimestep());
    }

    /// <summary>
    /// Every tile takes these timings; LitEnumerator and the press check read them when they run.
    /// </summary>
    public void Set(float missedTimeSeconds, float prepareTimeSeconds)
    {
        for (int i = 0; i < tiles.Length; ++i)
        {
            tiles[i].Set(missedTimeSeconds, prepareTimeSeconds);
        }
    }

    #region Server
    /// <summary>
    /// Out-of-range indices are ignored, so one index can be broadcast to grids of different sizes.
    /// </summary>
    public void ServerSetLit(bool bLit, int tileIndex, ulong litTimestep, ulong startTimestep)
    {
        if (tileIndex >= 0 && tileIndex < tiles.Length)
        {
            tiles[tileIndex].ServerSetLit(bLit, litTimestep, startTimestep);
        }
    }

    /// <summary>
    /// Server-only. The RPC goes to clients only and the server applies the change itself, so each
    /// peer switches exactly once. Deactivating the tiles also stops their lit coroutines.
    /// </summary>
    public void ServerSetGridActive(bool bActive)
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_SET_GRID_ACTIVE, true, RPCRecievers.ClientOnly, bActive);
        SetGridActive_Internal(bActive);
    }
    #endregion

    #region Internal
    private void SetGridActive_Internal(bool bActive)
    {
        for (int i = 0; i < tiles.Length; ++i)
        {
            if (tiles[i])
            {
                tiles[i].gameObject.SetActive(bActive);
            }
        }

        for (int i = 0; i < hideWhenActive.Length; ++i)
        {
            if (hideWhenActive[i])
            {
                hideWhenActive[i].gameObject.SetActive(!bActive);
            }
        }

        for (int i = 0; i < showWhenActive.Length; ++i)
        {
            if (showWhenActive[i])
            {
                showWhenActive[i].gameObject.SetActive(bActive);
            }
        }
    }

    #endregion

    #region Client
    /// <summary>
    /// Ignores senders other than the host.
    /// </summary>
    private void ClientSetGridActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost) return;

        bool bActive = reader.ReadBoolean();

        SetGridActive_Internal(bActive);
    }
    #endregion
}
