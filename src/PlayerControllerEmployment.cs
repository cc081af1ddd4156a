/*
 * Tracks one player's money, active job and personal vehicle, and keeps the owning client in step
 * with the server. Awake hooks into PlayerController callbacks: RPC registration, NetworkStart
 * storing the network object, and persistent-data and UI events that call UpdateMoney(0) to
 * publish the stored balance. The server applies money changes and vehicle assignments locally,
 * then mirrors them to clients by RPC unless it owns the player itself; clients replay them
 * through the same public methods. Job state is set separately on the server (ServerJob...) and on
 * the owner (ClientJob...), and the owner side also switches job markers, minimap categories and
 * rich presence.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerControllerEmployment : MonoBehaviour
{
    /// <summary>
    /// Shared signature for onJobStarted and onJobFinished, which fire only on the owning client.
    /// </summary>
    public delegate void ActiveJobChanged(PlayerController playerController, JobMission jobMission);
    public ActiveJobChanged onJobStarted;
    public ActiveJobChanged onJobFinished;

    /// <summary>
    /// amount is the requested change and money is the balance after clamping at zero.
    /// </summary>
    public delegate void LocalMoneyChanged(int amount, int money);

    public LocalMoneyChanged onLocalMoneyChanged;


    /// <summary>
    /// RPC ids set in RegisterRPCs.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_MONEY;
    private byte RPC_CLIENT_SET_PERSONAL_VEHICLE;
    private byte RPC_SERVER_REQUEST_QUIT_JOB;

    #region Components

    private PlayerController playerController;
    private PlayerControllerUI playerControllerUI;
    private PlayerControllerUnlocker playerControllerUnlocker;
    /// <summary>
    /// Null until NetworkStart runs. Methods that check it do nothing before then, although the job
    /// methods dereference it directly.
    /// </summary>
    private HawkNetworkObject networkObject;


    #endregion

    #region Serialized References

    [SerializeField]
    private Sprite personalVehicleMinimapIcon = null;

    [SerializeField]
    private MinimapIconMapInfoData personalVehicleMinimapInfo = null;

    #endregion

    #region Saved Caches

    private SavePlayerPersistentData persistentData;
    private JobMission activeJob;
    private PlayerVehicle personalVehicle;
    /// <summary>
    /// The running coroutine that waits for a vehicle's network object to appear. It is kept so
    /// that a newer assignment can stop it.
    /// </summary>
    private Coroutine clientWaitPersonalVehicle = null;

    #endregion


    private void Awake()
    {
        playerController = GetComponent<PlayerController>();
        // Network setup arrives through PlayerController callbacks rather than through Unity
        // messages.
        playerController.networkStart.AddCallback(NetworkStart);
        playerController.registerRPCs.AddCallback(RegisterRPCs);
        playerController.onPersistentDataLoaded += OnPersistentDataLoaded;
        playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;

        // Either component may be absent, and every use of them is null-checked.
        playerControllerUI = GetComponent<PlayerControllerUI>();
        playerControllerUnlocker = GetComponent<PlayerControllerUnlocker>();
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_UPDATE_MONEY = networkObject.RegisterRPC(ClientUpdateMoney);
        RPC_CLIENT_SET_PERSONAL_VEHICLE = networkObject.RegisterRPC(ClientSetPersonalVehicle);
        RPC_SERVER_REQUEST_QUIT_JOB = networkObject.RegisterRPC(ServerRequestQuitJob);
    }
    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected void OnDestroy()
    {
        // Clearing the vehicle here lets the server evacuate and vanish the current personal
        // vehicle before this player is gone.
        SetPersonalVehicle(null);

        // The quit goes through the mission object, which is only set on the server and on the
        // owner.
        if (activeJob != null)
            activeJob.QuitJob(playerController);
    }

    public void RequestQuitJob()
    {
        // Only the owner asks. The server side of the RPC also checks that the sender is the
        // owner.
        if (networkObject != null && networkObject.IsOwner())
            networkObject.SendRPC(RPC_SERVER_REQUEST_QUIT_JOB, RPCRecievers.All);
    }

    private void ShowJobMarkers()
    {
        // The true argument includes inactive markers. The scene is searched again on every job
        // start and finish.
        JobMarker[] markers = FindObjectsOfType<JobMarker>(true);
        foreach (var marker in markers)
            marker.Show(playerController);
    }

    private void HideJobMarkers()
    {
        JobMarker[] markers = FindObjectsOfType<JobMarker>(true);
        foreach (var marker in markers)
            marker.Hide(playerController);
    }

    private void OnClientActiveJobFinished(JobMission jobMission)
    {
        ShowJobMarkers();

        UnitySingleton<RichPresenceManager>.Instance.OnJobFinished(playerController, jobMission);
        if (UnitySingleton<MinimapIconRenderer>.InstanceExists)
        {
            // Switches the owner's minimap back from the active-job view to the jobs and shop
            // categories. This is the reverse of OnClientActiveJobStarted.
            UnitySingleton<MinimapIconRenderer>.Instance.HideCategory(playerController, MinimapCategory.ActiveJob);
            UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(playerController, MinimapCategory.Jobs);
            UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(playerController, MinimapCategory.Shop);
        }

        onJobFinished?.Invoke(playerController, jobMission);
    }

    private void OnClientActiveJobStarted(JobMission jobMission)
    {
        // ClientJobStarted assigns activeJob just before calling this, so the guard only skips
        // when the mission passed in was null.
        if (activeJob)
        {
            HideJobMarkers();

            if (playerControllerUI)
                playerControllerUI.HideJobInfo();

            UnitySingleton<RichPresenceManager>.Instance.OnJobStarted(playerController, activeJob);
            if (UnitySingleton<MinimapIconRenderer>.InstanceExists)
            {
                UnitySingleton<MinimapIconRenderer>.Instance.HideCategory(playerController, MinimapCategory.Jobs);
                UnitySingleton<MinimapIconRenderer>.Instance.HideCategory(playerController, MinimapCategory.Shop);
                UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(playerController, MinimapCategory.ActiveJob);
            }

            onJobStarted?.Invoke(playerController, jobMission);
        }
    }

    /// <summary>
    /// Used on both server and clients. It adds amount to the saved balance, clamps at zero,
    /// notifies listeners and checks bank achievements for the local player. On a server that does
    /// not own this player, it then forwards the same delta. Example: balance 300 with amount -500
    /// gives money 0 rather than -200, and listeners receive (-500, 0).
    /// </summary>
    public void UpdateMoney(int amount)
    {
        if (networkObject == null)
            return;

        // Before persistent data has loaded, the change is neither stored nor announced, but the
        // server still forwards it.
        if (persistentData != null)
        {
            int money = persistentData.MiscData.money;
            money += amount;
            if (money < 0)
                money = 0;

            persistentData.MiscData.money = money;
            onLocalMoneyChanged?.Invoke(amount, money);

            if (playerController != null && playerController.IsLocal())
            {
                // The thresholds are checked on every call, including calls with a zero change.
                // For example, a balance of 6000 requests both the 1000 and 5000 achievements each
                // time.
                if (money >= 1000)
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.HAVE_1000_IN_THE_BANK, playerController);

                if (money >= 5000)
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.HAVE_5000_IN_THE_BANK, playerController);

                if (money >= 10000)
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.HAVE_10000_IN_THE_BANK, playerController);
            }
        }

        // The delta is sent, not the total. Clients add it to their own saved balance through
        // ClientUpdateMoney, so the two copies agree only if they started from the same value.
        if (networkObject.IsServer() && !networkObject.IsOwner())
            networkObject.SendRPC(RPC_CLIENT_UPDATE_MONEY, RPCRecievers.AllClients, amount);
    }

    private void OnPersistentDataLoaded(SavePlayerPersistentData persistentData)
    {
        this.persistentData = persistentData;
        // A zero change leaves the balance untouched but fires onLocalMoneyChanged with the
        // freshly loaded balance.
        UpdateMoney(0);
    }

    private void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        // Same zero-change refresh, so a newly assigned UI can show the current balance.
        UpdateMoney(0);
    }

    public void ServerJobStarted(JobMission jobMission)
    {
        if (!networkObject.IsServer())
            return;

        // Server-side record only; the owner's copy is set by ClientJobStarted.
        activeJob = jobMission;
        Debug.Log("[SERVER] Job Started " + activeJob, gameObject);
    }

    public void ServerJobCompleted(JobMission jobMission)
    {
        if (!networkObject.IsServer())
            return;

        // Logs the job being cleared, which is not necessarily the argument.
        Debug.Log("[SERVER] Job Completed " + activeJob, gameObject);
        activeJob = null;
    }

    public void ServerJobFailed(JobMission jobMission, string failedMessage)
    {
        if (!networkObject.IsServer())
            return;

        Debug.Log("[SERVER] Job Failed: " + failedMessage + ". " + activeJob, gameObject);
        activeJob = null;
    }

    public void ClientJobStarted(JobMission jobMission)
    {
        // Only the owner runs the client side of jobs. Other clients' copies of this player keep
        // activeJob null.
        if (!networkObject.IsOwner())
            return;

        activeJob = jobMission;
        OnClientActiveJobStarted(jobMission);
        Debug.Log("[CLIENT] Job Started " + activeJob, gameObject);
    }

    public void ClientJobCompleted(JobMission jobMission)
    {
        if (!networkObject.IsOwner())
            return;

        activeJob = null;
        OnClientActiveJobFinished(jobMission);


        Debug.Log("[CLIENT] Job Completed " + jobMission, gameObject);

        // Both prompts are skipped if the unlocker component is absent.
        if (playerControllerUnlocker)
            playerControllerUnlocker.PromptJobCompleted();
    }

    public void ClientJobFailed(JobMission jobMission)
    {
        if (networkObject == null || !networkObject.IsOwner())
            return;

        activeJob = null;
        OnClientActiveJobFinished(jobMission);

        if (playerControllerUnlocker)
            playerControllerUnlocker.PromptJobFailed();
    }

    private void ServerRequestQuitJob(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignores quit requests from anyone but this player's owner.
        if (info.sender != networkObject.GetOwner())
            return;

        if (activeJob && playerController)
            activeJob.ServerShowRequestQuit(playerController);
    }

    private void ClientSetPersonalVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the change locally before sending.
        if (networkObject.IsServer())
            return;

        // Cancels an earlier wait, so a slow-arriving older vehicle cannot replace a newer
        // assignment.
        if (clientWaitPersonalVehicle != null)
        {
            StopCoroutine(clientWaitPersonalVehicle);
            clientWaitPersonalVehicle = null;
        }

        // The payload is a flag, followed by the vehicle's network id only when the flag is true.
        // This matches the two SendRPC forms at the end of SetPersonalVehicle.
        if (reader.ReadBoolean())
        {
            var vehicleNetworkId = reader.ReadUInt32();
            // The vehicle may not exist on this client yet. The coroutine waits for it and then
            // calls SetPersonalVehicle with it.
            clientWaitPersonalVehicle = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerVehicle>(vehicleNetworkId, SetPersonalVehicle));
        }
        else
        {
            SetPersonalVehicle(null);
        }
    }

    private void ClientUpdateMoney(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        // Applies the server's delta to this client's copy of the balance.
        var amount = reader.ReadInt32();
        UpdateMoney(amount);
    }

    public void SetPersonalVehicle(PlayerVehicle _personalVehicle)
    {
        // Without a network object or controller, nothing changes and nothing is sent.
        if(networkObject == null || !playerController)
            return;


        // On the server, the outgoing vehicle is emptied of occupants and vanished before the
        // reference is replaced.
        if (networkObject.IsServer() && personalVehicle)
        {
            personalVehicle.EvacuateAll();
            VanishComponent.VanishAndDestroy(personalVehicle.gameObject);
        }

        personalVehicle = _personalVehicle;

        if(personalVehicle)
        {
            // SERVER START
            if (networkObject.IsServer())
            {
                // Only the server marks the vehicle as personal.
                personalVehicle.SetIsPersonalVehicle(true);
            }
            // SERVER END

            // CLIENT START
            if (networkObject.IsOwner())
            {
                // LOCAL PLAYER ONLY
                if (personalVehicleMinimapIcon)
                {
                    // A new MinimapIcon component is added each time a vehicle becomes the owner's
                    // personal vehicle.
                    var minimapIcon = personalVehicle.gameObject.AddComponent<MinimapIcon>();
                    if (minimapIcon)
                    {
                        minimapIcon.SetAlwaysDirty(true);
                        minimapIcon.SetIcon(personalVehicleMinimapIcon, MinimapCategory.Player);
                        minimapIcon.SetInfoData(personalVehicleMinimapInfo);
                        minimapIcon.SetClampToMinimap(true);
                        minimapIcon.HideAll(); // Make Sure No Categories/Players Is Set
                        minimapIcon.Show(playerController);
                    }
                }




                // Loads the owner's saved customization for this vehicle. Each link in the chain
                // is null-checked, and any missing link just skips the import.
                PlayerVehicleCustomizeBase vehicleCustomize = personalVehicle.GetVehicleCustomize();
                if (vehicleCustomize)
                {
                    SavePlayerPersistentData persistentData = playerController.GetPlayerPersistentData();
                    if(persistentData != null)
                    {
                        PlayerVehiclesData playerVehiclesData = persistentData.VehiclesData;
                        if(playerVehiclesData != null)
                        {
                            VehicleData vehicleData = playerVehiclesData.GetUnlockedData(personalVehicle);
                            if(vehicleData != null)
                            {
                                vehicleCustomize.ImportVehicleCustomizeData(vehicleData.CustomizeData);
                            }
                        }
                    }

                }
            }
            // CLIENT END
        }

        // Same mirroring rule as UpdateMoney: a server that is not the owner tells all clients.
        if (networkObject.IsServer() && !networkObject.IsOwner())
        {
            // With a vehicle, the flag is true and the vehicle's network id follows; with none,
            // only a false flag is sent.
            if(_personalVehicle)
                networkObject.SendRPC(RPC_CLIENT_SET_PERSONAL_VEHICLE, RPCRecievers.AllClients, _personalVehicle != null, _personalVehicle.networkObject.GetNetworkID());
            else
                networkObject.SendRPC(RPC_CLIENT_SET_PERSONAL_VEHICLE, RPCRecievers.AllClients, _personalVehicle != null);
        }
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }
    public bool IsAlreadyOnAJob()
    {
        return activeJob != null;
    }

    public JobMission GetActiveJob()
    {
        return activeJob;
    }

    public PlayerVehicle GetPersonalVehicle()
    {
        return personalVehicle;
    }

    public int GetLocalMoney()
    {
        // Reports 0 until persistent data has loaded.
        if (persistentData == null)
            return 0;

        return persistentData.MiscData.money;
    }
}
