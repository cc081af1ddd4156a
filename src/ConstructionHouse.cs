/*
 * Switches a house between three modes (None, Construction, Destruction): the server decides the
 * mode and the clients follow through an RPC. ServerSetCurrentMode records the request, clears
 * roof completion, sends the mode byte to the other peers and applies it locally through
 * SetCurrentMode_Internal. That method shows one of three child transforms and, on the server,
 * resets the pieces and clears the area. The pieces and destructables gathered in NetworkStart
 * report back through events, and the stage-complete callbacks fire once every one is finished in
 * the matching mode. A mode requested before the network object starts is kept in
 * serverPendCurrentMode and applied in NetworkStart.
 */
using HawkNetworking;
using UnityEngine;

public class ConstructionHouse : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC id that RegisterRPCs returns, used by ServerSetCurrentMode to send and by
    /// ClientSetCurrentMode to receive.
    /// </summary>
    private byte RPC_CLIENT_SET_CURRENTMODE;

    public System.Action<ConstructionHouse> onDestructionStageComplete;
    public System.Action<ConstructionHouse> onConstructionStageComplete;

    [SerializeField]
    private Transform constructionTransform;
    [SerializeField]
    private Transform destructionTransform;
    [SerializeField]
    private Transform noneTransform;

    [SerializeField]
    private BoxBounds itemRemoverBounds;

    [SerializeField]
    private PlayerCharacterSpawnPoint[] respawnPoints;

    private ConstructionHouseMode currentMode;
    /// <summary>
    /// Set on every ServerSetCurrentMode call, even when that call returns early because the
    /// network object does not exist yet, so NetworkStart can replay the request.
    /// </summary>
    private ConstructionHouseMode serverPendCurrentMode;
    private ConstructionPiece[] constructionPieces;
    private ConstructionDestructable[] destructables;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_CURRENTMODE = networkObject.RegisterRPC(ClientSetCurrentMode);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Passing true includes inactive children, so pieces under whichever mode transform is
        // hidden at start are still found and subscribed.
        constructionPieces = GetComponentsInChildren<ConstructionPiece>(true);
        destructables = GetComponentsInChildren<ConstructionDestructable>(true);

        foreach (ConstructionPiece constructionPiece in constructionPieces)
        {
            constructionPiece.onComplete += OnConstructionPieceComplete;
        }
        foreach (ConstructionDestructable destructablePiece in destructables)
        {
            destructablePiece.onDestructed += OnDestructedPiece;
        }

        if (networkObject.IsServer())
        {
            // A pending None is not replayed through ServerSetCurrentMode; instead the server
            // applies currentMode locally, with no RPC.
            if (serverPendCurrentMode != ConstructionHouseMode.None)
            {
                ServerSetCurrentMode(serverPendCurrentMode);
            }
            else
            {
                SetCurrentMode_Internal(currentMode);
            }
        }
        else
        {
            SetCurrentMode_Internal(currentMode);
        }
    }

    /// <summary>
    /// Only counts in Destruction mode. It scans every destructable and fires
    /// onDestructionStageComplete when none is left undestructed.
    /// </summary>
    private void OnDestructedPiece(ConstructionDestructable destructablePiece)
    {
        if(currentMode == ConstructionHouseMode.Destruction)
        {
            bool bAllComplete = true;

            foreach (ConstructionDestructable destructable in destructables)
            {
                if(!destructable.IsDestructed())
                {
                    bAllComplete = false;
                    break;
                }
            }

            if (bAllComplete)
            {
                onDestructionStageComplete?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Only acts in Construction mode. It fires onConstructionStageComplete once every piece
    /// reports complete, and on the server it also starts the roof-completion sequence.
    /// </summary>
    private void OnConstructionPieceComplete(ConstructionPiece constructionPiece)
    {
        if(currentMode == ConstructionHouseMode.Construction)
        {
            bool bAllComplete = true;

            foreach (ConstructionPiece piece in constructionPieces)
            {
                if (!piece.IsComplete())
                {
                    bAllComplete = false;
                    break;
                }
            }

            if(bAllComplete)
            {
                onConstructionStageComplete?.Invoke(this);
            }

            if(networkObject.IsServer())
            {
                // Repeats the same all-pieces check as the loop above; when it passes, the roof is
                // marked complete on this house's ConstructionRoofComplete, if it has one.
                if (IsConstructionComplete())
                {
                    ConstructionRoofComplete constructionRoofComplete = GetComponent<ConstructionRoofComplete>();
                    if (constructionRoofComplete)
                    {
                        constructionRoofComplete.ServerSetRoofComplete(true);
                    }
                }
            }
        }
    }

    public void ServerSetCurrentMode_None()
    {
        ServerSetCurrentMode(ConstructionHouseMode.None);
    }

    public void ServerSetCurrentMode_Construction()
    {
        ServerSetCurrentMode(ConstructionHouseMode.Construction);
    }

    public void ServerSetCurrentMode_Destruction()
    {
        ServerSetCurrentMode(ConstructionHouseMode.Destruction);
    }


    /// <summary>
    /// The order matters. The pending mode is stored first, then non-servers stop, then repeating
    /// the current mode is a no-op. After that the roof is reset, the mode goes to the other peers
    /// and the mode is applied here.
    /// </summary>
    public void ServerSetCurrentMode(ConstructionHouseMode mode)
    {
        serverPendCurrentMode = mode;

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (currentMode == mode)
        {
            return;
        }

        // Any real mode change marks the roof incomplete, so it is hidden again and must be
        // rebuilt by completing the construction pieces.
        ConstructionRoofComplete constructionRoofComplete = GetComponent<ConstructionRoofComplete>();
        if (constructionRoofComplete)
        {
            constructionRoofComplete.ServerSetRoofComplete(false);
        }

        // The mode is sent as one byte; ClientSetCurrentMode casts it back to the enum and ignores
        // it on the server, which applies it on the next line.
        networkObject.SendRPC(RPC_CLIENT_SET_CURRENTMODE, true, RPCRecievers.AllButOwner, (byte)mode);
        SetCurrentMode_Internal(mode);
    }

    /// <summary>
    /// Shows exactly one of the three mode transforms and skips any that is not assigned. On the
    /// server, entering Construction or Destruction also resets the matching pieces and clears the
    /// house area. A value outside the three cases only updates currentMode.
    /// </summary>
    private void SetCurrentMode_Internal(ConstructionHouseMode mode)
    {
        currentMode = mode;
        switch (mode)
        {
            case ConstructionHouseMode.None:
                if(constructionTransform)
                {
                    constructionTransform.gameObject.SetActive(false);
                }
                if (destructionTransform)
                {
                    destructionTransform.gameObject.SetActive(false);
                }
                if (noneTransform)
                {
                    noneTransform.gameObject.SetActive(true);
                }
                break;
            case ConstructionHouseMode.Construction:
                // The null check covers a call made before NetworkStart has gathered the pieces.
                if (networkObject.IsServer() && constructionPieces != null)
                {
                    foreach (ConstructionPiece constructionPiece in constructionPieces)
                    {
                        constructionPiece.ServerReset();
                    }
                }
                if (constructionTransform)
                {
                    constructionTransform.gameObject.SetActive(true);
                }
                if (destructionTransform)
                {
                    destructionTransform.gameObject.SetActive(false);
                }
                if (noneTransform)
                {
                    noneTransform.gameObject.SetActive(false);
                }
                if (networkObject.IsServer())
                {
                    ServerClearArea();
                }
                break;
            case ConstructionHouseMode.Destruction:
                if (networkObject.IsServer() && destructables != null)
                {
                    foreach (ConstructionDestructable destructable in destructables)
                    {
                        destructable.ServerResetDestructed();
                    }
                }
                if (constructionTransform)
                {
                    constructionTransform.gameObject.SetActive(false);
                }
                if (destructionTransform)
                {
                    destructionTransform.gameObject.SetActive(true);
                }
                if (noneTransform)
                {
                    noneTransform.gameObject.SetActive(false);
                }
                if (networkObject.IsServer())
                {
                    ServerClearArea();
                }
                break;
        }
    }

    /// <summary>
    /// Finds everything overlapping itemRemoverBounds and resolves each collider to a network
    /// behaviour on it or a parent. Only dynamic objects, player characters and player vehicles are
    /// handled: their occupants are evacuated first, then a player character that has a controller
    /// is respawned and anything else is vanished and destroyed. An object with several colliders
    /// can be visited more than once.
    /// </summary>
    private void ServerClearArea()
    {
        if (networkObject.IsServer())
        {
            if(itemRemoverBounds)
            {
                Collider[] colliders = itemRemoverBounds.Overlaps(int.MaxValue, QueryTriggerInteraction.Ignore);
                int respawnIndex = 0;

                foreach (Collider collider in colliders)
                {
                    var networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
                    if(networkBehaviour && (
                        networkBehaviour is DynamicObject
                        || networkBehaviour is PlayerCharacter
                        || networkBehaviour is PlayerVehicle ))
                    {
                        // Get out of vehicle first
                        var mountInteracts = networkBehaviour.GetComponentsInChildren<ActionEnterExitInteract>();
                        foreach (ActionEnterExitInteract mountInteract in mountInteracts)
                        {
                            mountInteract.EvacuateAll(true);
                        }

                        var playerCharacter = networkBehaviour as PlayerCharacter;
                        if (playerCharacter && playerCharacter.GetPlayerController())
                        {
                            BaseGamemode baseGamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                            if (baseGamemode)
                            {
                                // Respawn points are handed out round-robin. With 3 points,
                                // players met in the order A, B, C, D go to points 0, 1, 2 and
                                // then 0 again.
                                if (respawnPoints != null && respawnPoints.Length > 0)
                                {
                                    baseGamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), respawnPoints[(respawnIndex++) % respawnPoints.Length], true);
                                }
                                else
                                {
                                    // Without configured respawn points, the other respawn
                                    // overload is used with -1.
                                    baseGamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), -1);
                                }
                            }
                        }
                        else
                        {
                            // Reached by dynamic objects and vehicles, and also by a player
                            // character that has no player controller.
                            VanishComponent.VanishAndDestroy(networkBehaviour.gameObject);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Receiving side of the mode RPC. The server returns early because it has already applied the
    /// mode in ServerSetCurrentMode.
    /// </summary>
    private void ClientSetCurrentMode(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        int index = reader.ReadByte();

        SetCurrentMode_Internal((ConstructionHouseMode)index);
    }

    public ConstructionPiece[] GetConstructionPieces()
    {
        return constructionPieces;
    }

    public ConstructionDestructable[] GetConstructionDestructables()
    {
        return destructables;
    }

    /// <summary>
    /// Returns true when the pieces are not gathered yet or the list is empty. Otherwise it returns
    /// true only if every piece reports complete.
    /// </summary>
    public bool IsConstructionComplete()
    {
        if(constructionPieces != null)
        {
            for (int i = 0; i < constructionPieces.Length; i++)
            {
                if(!constructionPieces[i].IsComplete())
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Same rule as IsConstructionComplete, applied to the destructables and their destructed
    /// state.
    /// </summary>
    public bool IsDestructionComplete()
    {
        if (destructables != null)
        {
            for (int i = 0; i < destructables.Length; i++)
            {
                if (!destructables[i].IsDestructed())
                {
                    return false;
                }
            }
        }

        return true;
    }
}
