/*
 * Drives a taxi vehicle's roof light and a start/quit job button hint. On the server, damage
 * changes, driver changes and the current driver's job start and finish events all recompute the
 * light state and broadcast it in one RPC to every client, where ClientSetLight applies it. On the
 * local driver's machine, entering the vehicle adds an input hint whose label depends on whether a
 * job is active, and a coroutine polls every frame to rebuild that hint when the job state flips.
 * Leaving the vehicle removes the hint and stops the coroutine.
 */
using HawkNetworking;
using Rewired;
using System.Collections;
using UnityEngine;

public class PlayerVehicleTaxi : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Id returned by RegisterRPC, used by SendRPC to name the light update.
    /// </summary>
    byte RPC_CLIENT_SET_LIGHT;

    [SerializeField]
    MeshRenderer lightRenderer;

    [SerializeField]
    GameObject[] showWhenOn;

    [SerializeField]
    Material onMaterial;

    [SerializeField]
    Material offMaterial;

    PlayerVehicle playerVehicle;

    const string ActionID_StartJob = "Vehicle_Special_1";
    /// <summary>
    /// Server-side copy of the last damage state; while true it overrides the job state for the
    /// light.
    /// </summary>
    bool bVehicleDamaged = false;

    /// <summary>
    /// Handle of the running poll coroutine, null when none runs, so a second one is never started.
    /// </summary>
    Coroutine checkCoroutine = null;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_LIGHT = networkObject.RegisterRPC(ClientSetLight);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerVehicle = GetComponent<PlayerVehicle>();

        playerVehicle.onPlayerDriverChanged += OnPlayerDriverChanged;

        // Only the server listens for damage, since only the server computes and sends the light
        // state.
        if (networkObject.IsServer())
        {
            PlayerVehicleRoadDestructable destructable = GetComponent<PlayerVehicleRoadDestructable>();
            if (destructable)
            {
                destructable.onVehicleMeshDamagedChanged += OnServerVehicleMeshDamagedChanged;
            }
        }
    }

  
    private void OnServerVehicleMeshDamagedChanged(bool bDamaged)
    {
        bVehicleDamaged = bDamaged;
        ServerCheckLight();
    }

    void ServerCheckLight()
    {
        // The values after the receiver argument form the payload ClientSetLight reads: a single
        // false hides the light, while true followed by bOnJob shows it lit or unlit.
        if(bVehicleDamaged)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_LIGHT, true, RPCRecievers.All, false);
        }
        else
        {
            bool bOnJob = false;

            PlayerController playerController = playerVehicle.GetDriverPlayerController();
            if (playerController)
            {
                PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    // Only an active TaxiJobMission lights the sign; any other job type leaves it
                    // shown but unlit.
                    if (playerControllerEmployment.GetActiveJob() as TaxiJobMission)
                    {
                        bOnJob = true;
                    }
                }
            }

            networkObject.SendRPC(RPC_CLIENT_SET_LIGHT, true, RPCRecievers.All, true, bOnJob);
        }
    }

    void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (networkObject.IsServer())
        {
            // Job handlers move from the old driver to the new one, so only the current driver's
            // job changes call ServerCheckLight.
            if (previousDriver)
            {
                PlayerControllerEmployment playerControllerEmployment = previousDriver.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    playerControllerEmployment.onJobStarted -= OnServerCurrentDriverJobStarted;
                    playerControllerEmployment.onJobFinished -= OnServerCurrentDriverJobFinished;
                }
            }

            if (currentDriver)
            {
                PlayerControllerEmployment playerControllerEmployment = currentDriver.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    playerControllerEmployment.onJobStarted += OnServerCurrentDriverJobStarted;
                    playerControllerEmployment.onJobFinished += OnServerCurrentDriverJobFinished;
                }
            }

            ServerCheckLight();
        }

        // Runs on every machine, but the hint is only managed where the driver is the local
        // player.
        if (previousDriver && previousDriver.IsLocal())
            StopControlling(previousDriver);

        if (currentDriver && currentDriver.IsLocal())
            StartControlling(currentDriver);
    }

    private void OnServerCurrentDriverJobFinished(PlayerController playerController, JobMission jobMission)
    {
        ServerCheckLight();
    }

    private void OnServerCurrentDriverJobStarted(PlayerController playerController, JobMission jobMission)
    {
        ServerCheckLight();
    }

    void StartControlling(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
            return;

        PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();

            // The hint is only offered when the manager returns a taxi job dispenser.
            JobDispensorBehaviour job = UnitySingleton<JobDispensorManager>.Instance.GetJobDispensorByType<JobDispensor<TaxiJobMission>>();

            if (playerControllerEmployment && job)
            {
                // Any active job, not only a taxi job, switches the label to Quit Job.
                bool bOnJob = playerControllerEmployment.GetActiveJob() != null;

                playerControllerInputHint.AddHint(this, ActionID_StartJob, (bOnJob ? "Quit Job" : "Start Taxi Job"), ActionStartQuitJob);

                // bOnJob is the state the label was built from, letting the coroutine detect when
                // it goes stale.
                if (checkCoroutine == null)
                    checkCoroutine = StartCoroutine(CheckCoroutine(bOnJob));
            }
        }
    }

    void StopControlling(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
            return;

        PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, ActionID_StartJob);
        }

        if (checkCoroutine != null)
        {
            StopCoroutine(checkCoroutine);
            checkCoroutine = null;
        }
    }
    /// <summary>
    /// Simply stops then restarts controlling, to refresh the hint
    /// </summary>
    void RefreshControlling()
    {
        if (playerVehicle)
        {
            PlayerController playerController = playerVehicle.GetDriverPlayerController();
            if (playerController && playerController.IsLocal())
            {
                StopControlling(playerController);
                StartControlling(playerController);
            }
        }
    }

    /// <summary>
    /// Polls once per frame for a change in whether the driver has an active job. On a change,
    /// RefreshControlling's StopControlling stops this very coroutine and StartControlling starts a
    /// fresh one with the new state and a matching label.
    /// </summary>
    IEnumerator CheckCoroutine(bool bOnJob)
    {
        while (true)
        {
            yield return null;

            PlayerController playerController = playerVehicle.GetDriverPlayerController();

            if (playerController)
            {
                PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    bool bOnJobNow = playerControllerEmployment.GetActiveJob() != null;
                    if (bOnJobNow != bOnJob)
                    {
                        bOnJob = bOnJobNow;
                        RefreshControlling();
                    }
                }
            }
            else
            {
                StopControlling(playerController);
            }
        }
    }

    /// <summary>
    /// When action button is pressed...
    /// </summary>
    void ActionStartQuitJob(InputHintData hintData, Player player)
    {
        // Acting only on GetButtonDown makes a held button toggle the job once rather than every
        // frame.
        if (player.GetButtonDown(hintData.actionName))
        {
            PlayerController playerController = playerVehicle.GetDriverPlayerController();
            if (playerController)
            {
                PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    if (playerControllerEmployment.GetActiveJob())
                    {
                        // Quit
                        playerControllerEmployment.RequestQuitJob();
                    }
                    else
                    {
                        // Start new job
                        JobDispensorBehaviour job = UnitySingleton<JobDispensorManager>.Instance.GetJobDispensorByType<JobDispensor<TaxiJobMission>>();

                        if (job)
                        {
                            job.RequestJob(playerController);
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Client set front light
    /// </summary>
    void ClientSetLight(HawkNetReader reader, HawkRPCInfo info)
    {
        // The second bool is read only when the first is true, matching the two payload forms sent
        // by ServerCheckLight.
        if (reader.ReadBoolean())
        {
            lightRenderer.enabled = true;

            bool bLit = reader.ReadBoolean();

            lightRenderer.sharedMaterial = (bLit ? onMaterial : offMaterial);

            // Every entry must be assigned, since each is dereferenced without a check.
            if (showWhenOn != null)
            {
                for (int i = 0; i < showWhenOn.Length; ++i)
                {
                    showWhenOn[i].SetActive(bLit);
                }
            }
        }
        else
        {
            lightRenderer.enabled = false;

            if (showWhenOn != null)
            {
                for (int i = 0; i < showWhenOn.Length; ++i)
                {
                    showWhenOn[i].SetActive(false);
                }
            }
        }
    }
}
