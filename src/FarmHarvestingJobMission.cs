/*
 * Runs a harvest-then-deliver farm job. In Awake the mission subscribes to every FarmCrop under
 * it, and each crop's network ID joins cropsLeftToHarvest once that crop has network-started. On
 * the server, OnCropHarvested moves crops from that list into harvestedCropBehaviours and watches
 * each harvested crop object for destruction. Once no crops are left to harvest, the delivery
 * trigger accepts tracked crops, adds money and destroys them. When the last tracked crop is
 * destroyed, OnCropDestroyed completes or fails the job by comparing deliveredCount with
 * cropsReadyToDeliver. OnClientJobInformation redraws the objective and the icons each time job
 * information reaches a player.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Network message holding the job state: IDs of crops not yet harvested, IDs of harvested crop
/// objects still awaiting delivery, and the money earned so far.
/// </summary>
public class FarmHavestingJobInformation : IHawkMessage
{
    public List<uint> cropsLeftToHarvest = new List<uint>();
    public List<uint> harvestedCropBehaviours = new List<uint>();
    public int money;

    /// <summary>
    /// Reads fields in the same order Serialize writes them: a byte count followed by uint IDs for
    /// each list, then money as an unsigned 16-bit value. Both lists are cleared first, so a reused
    /// instance holds only the latest message.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        int iCount;

        cropsLeftToHarvest.Clear();
        iCount = reader.ReadByte();
        // Reserves room for exactly the announced number of IDs before they are added.
        cropsLeftToHarvest.Capacity = iCount;
        for (int i = 0; i < iCount; i++)
        {
            uint networkid = reader.ReadUInt32();
            cropsLeftToHarvest.Add(networkid);
        }

        harvestedCropBehaviours.Clear();
        iCount = reader.ReadByte();
        harvestedCropBehaviours.Capacity = iCount;
        for (int i = 0; i < iCount; i++)
        {
            uint networkid = reader.ReadUInt32();
            harvestedCropBehaviours.Add(networkid);
        }
        money = reader.ReadUInt16();
    }

    public void Serialize(HawkNetWriter writer)
    {
        // Counts are written as a single byte, so each list must hold at most 255 IDs for the
        // count to match the IDs that follow it; 256 entries would be read back as a count of 0.
        writer.Write((byte)cropsLeftToHarvest.Count);
        for (int i = 0; i < cropsLeftToHarvest.Count; i++)
        {
            writer.Write(cropsLeftToHarvest[i]);
        }

        writer.Write((byte)harvestedCropBehaviours.Count);
        for (int i = 0; i < harvestedCropBehaviours.Count; i++)
        {
            writer.Write(harvestedCropBehaviours[i]);
        }

        // Money is sent as a ushort, so it must stay within 0 to 65535; larger totals arrive
        // reduced modulo 65536.
        writer.Write((ushort)money);
    }
}

public class FarmHarvestingJobMission : FarmDisplacementJobMission
{
    /// <summary>
    /// Shared job state: the server changes it in place, and GetJobInformationMessage hands out
    /// this same instance.
    /// </summary>
    FarmHavestingJobInformation jobInformation = new FarmHavestingJobInformation();


    protected override void Awake()
    {
        base.Awake();          
        
        // Crops are gathered only once, here; crops added under this object later are never
        // subscribed.
        farmCrops = GetComponentsInChildren<FarmCrop>();

        foreach(FarmCrop farmCrop in farmCrops)
        {
            farmCrop.SetDontDestroyHarvestedCropsOnChunkUnload(true);
            farmCrop.onCropHarvested += OnCropHarvested;
            // A crop's network ID is read only after its network object has started, so it is
            // added from this callback rather than directly in Awake, and only when the crop has a
            // network object.
            farmCrop.networkStart.AddCallback((networkBehaviour) =>
        {
            if (farmCrop.networkObject != null)
            {
                jobInformation.cropsLeftToHarvest.Add(farmCrop.networkObject.GetNetworkID());
            }


        });

        }

        if (cropDeliveryTrigger)
        {
            cropDeliveryTrigger.onTriggerEnter.AddListener(OnCropDeliveryTrigger);

            // We don't want the trigger to be visable to other players.
            PlayerVisibilityRenderer playerVisibilityRenderer = cropDeliveryTrigger.gameObject.GetOrAddComponent<PlayerVisibilityRenderer>();
            if (playerVisibilityRenderer)
            {
                // Hidden from everyone up front; OnClientJobInformation reveals it per player once
                // all crops are harvested.
                playerVisibilityRenderer.HideAll();
            }
        }            
    }

    /// <summary>
    /// RPC ID assigned in RegisterRPCs and used to send the delivered count to each player on the
    /// job.
    /// </summary>
    byte RPC_CLIENT_DELIVERED_COUNT;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DELIVERED_COUNT = networkObject.RegisterRPC(ClientDeliveredCount);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Cleanup runs only on the server: unharvested crops and all tracked harvested crop
        // objects are destroyed along with the mission.
        if(networkObject != null && networkObject.IsServer())
        {
            for(int i = 0; i < jobInformation.cropsLeftToHarvest.Count; i++)
            {
                HawkNetworkObject otherNetworkObject = HawkNetworkManager.DefaultInstance.FindNetworkObject(jobInformation.cropsLeftToHarvest[i]);
                if(otherNetworkObject != null)
                {
                    otherNetworkObject.Destroy();
                }
            }

            for (int i = 0; i < jobInformation.harvestedCropBehaviours.Count; i++)
            {
                HawkNetworkObject otherNetworkObject = HawkNetworkManager.DefaultInstance.FindNetworkObject(jobInformation.harvestedCropBehaviours[i]);
                if(otherNetworkObject != null)
                {
                    // The destroy callback is removed first, so destroying these crops does not
                    // run OnCropDestroyed and judge a mission that is being torn down.
                    otherNetworkObject.onDestroy.RemoveCallback(OnCropDestroyed);
                    otherNetworkObject.Destroy();
                }
            }
        }
    }

    /// <summary>
    /// Added to jobInformation.money for each crop accepted at the delivery trigger, so 4
    /// deliveries at 5 give 20.
    /// </summary>
    [SerializeField]
    int moneyPerDelivery = 5;

    [SerializeField]
    Sprite havestedCropMinimapSprite;

    [SerializeField]
    ColliderTriggerEvent cropDeliveryTrigger;
    [SerializeField]
    Sprite cropDeliveryMinimapSprite;

    [SerializeField]
    [EventRef]
    string deliverSound = "event:/UI/UI_DeliverHarvest";

    FarmCrop[] farmCrops;

    /// <summary>
    /// Server counters: deliveredCount rises with each accepted delivery, and cropsReadyToDeliver
    /// rises with each harvest that produced a crop object. OnCropDestroyed compares the two.
    /// </summary>
    int deliveredCount;
    int cropsReadyToDeliver;

    /// <summary>
    /// Client copy of the last delivered count received, used to play the delivery sound once per
    /// change.
    /// </summary>
    int clientDeliveredCount;

    // SERVER ************
    void OnCropHarvested(FarmCrop farmCrop, HawkNetworkBehaviour cropBehaviour)
    {
        // Harvest bookkeeping happens only on the server; clients learn of it through the job
        // information message.
        if(networkObject != null && networkObject.IsServer())
        {
            // Only send infromation if we have not already sent information for this.
            if(jobInformation.cropsLeftToHarvest.Remove(farmCrop.networkObject.GetNetworkID()))
            {
                ServerSendJobInformation();                
            }

            // A harvest without a crop object still counts toward clearing cropsLeftToHarvest but
            // adds nothing to deliver.
            if(cropBehaviour != null)
            {
                cropsReadyToDeliver++;
                jobInformation.harvestedCropBehaviours.Add(cropBehaviour.networkObject.GetNetworkID());               

                // The crop may have a sync transfrom we want to increase the priory so the other clients can see the crop change position quicker.
                HawkTransformSync priorySync = cropBehaviour.GetComponent<HawkTransformSync>();
                if(priorySync)
                {
                    priorySync.SetNetworkPriory(NetworkPriory.Medium);
                }

                // Watching for destruction lets OnCropDestroyed notice every harvested crop that
                // disappears, whether it was delivered or lost.
                cropBehaviour.networkObject.onDestroy.AddCallback(OnCropDestroyed);
            }

        }
}
    void OnCropDestroyed(HawkNetworkObject cropNetworkObject)
    {
        // Only IDs that are still tracked are handled, so a crop that was removed earlier is
        // ignored.
        if (jobInformation.harvestedCropBehaviours.Remove(cropNetworkObject.GetNetworkID()))
        {
            if (jobInformation.harvestedCropBehaviours.Count == 0)
            {
                // Once the last tracked crop is gone, success requires that every crop that was
                // ready got delivered: 3 harvested with 3 delivered completes, while 3 harvested
                // with 2 delivered fails.
                if (deliveredCount == cropsReadyToDeliver)
                {
                    ServerJobCompleted();
                }
                else
                {
                    ServerJobFailed("Did not deliver all crops");
                }
            }
            else
            {
                ServerSendJobInformation();
            }
        }
    }

    public void FarmSetup_PreJobStart(JobDispensorBehaviour parent, List<FarmCrop> spawnedCrops)
    {
        // Without a parent, nothing is spawned and the parameterless setup overload is not called
        // either.
        if (!parent)
        {
            return;
        }

        FarmCrop[] crops = GetComponentsInChildren<FarmCrop>();  
        
        foreach(FarmCrop crop in crops)
        {
            if (crop)
            {
                // Each child crop is duplicated as a network prefab at the same position and
                // rotation; the duplicates, not the children, are collected into spawnedCrops.
                NetworkPrefab.DuplicateNetworkPrefab(crop, (spawnedCrop) =>
                {
                    FarmCrop farmCrop = spawnedCrop as FarmCrop;
                    if (farmCrop)
                    {
                        farmCrop.SetAllowedToHarvest(false); // Prevent the crop from being harvested untill the job mission is active.
                        spawnedCrops.Add(farmCrop);

                        // We want all crops to be fully grown.
                        farmCrop.Grow(0.0f,1.0f); 
                    }
                }, crop.transform.position, crop.transform.rotation);
            }
        }

        // Runs the parameterless setup overload once duplicates of all child crops have been
        // requested.
        FarmSetup_PreJobStart();
    }

    /// <summary>
    /// Left empty, so ground percentage changes produce no objective text for this job.
    /// </summary>
    protected override void OnGroundPercentageUpdated(float raisedPercent, float flatternedPercent)
    {

    }
    void OnCropDeliveryTrigger(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        // Deliveries are refused until every crop is harvested, which is the same point at which
        // clients switch to the delivery display.
        if(jobInformation.cropsLeftToHarvest.Count != 0)
        {
            return;
        }

        // The collider may sit on a child of the crop object, so the network behaviour is looked
        // up on the collider's object or its parents.
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {                       
            if (networkBehaviour.networkObject != null && jobInformation.harvestedCropBehaviours.Contains(networkBehaviour.networkObject.GetNetworkID()))
            {
                jobInformation.money += moneyPerDelivery;
                deliveredCount++;
                // Removing this crop's ID from harvestedCropBehaviours is left to the destroy
                // callback registered at harvest time, which leads to OnCropDestroyed.
                networkBehaviour.networkObject.Destroy();

                IterateControllersOnJob((controller) =>
                {
                    // Each player on the job receives the new total as a byte, so counts above 255
                    // wrap around.
                    networkObject.SendRPC(RPC_CLIENT_DELIVERED_COUNT, controller.networkObject.GetOwner(), (byte)deliveredCount);
                });

                if (jobInformation.harvestedCropBehaviours.Count == 0)
                {
                    ServerJobCompleted();
                }
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);        

        Transform t = playerController.GetPlayerTransform();
        if (t)
        {
            // Pays jobInformation.money as a money bag spawned 5 units above the player.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.money, t.position + Vector3.up * 5.0f, t.rotation);
        }
    }
    
    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (jobInformation == null)
        {
            return;
        }

        // There are two display stages: while crops remain, only the harvest count is shown; after
        // that, the delivery trigger, its icons and every harvested crop are revealed to this
        // player.
        if (jobInformation.cropsLeftToHarvest.Count > 0)
        {
            string objectiveString = "Crops left to harvest: " + jobInformation.cropsLeftToHarvest.Count;            
            objective.SetJobObjective(objectiveString, playerController);

        }
        else
        {
            
            // Hide the groud icon and show the crop delivery icon.
            if(groundMinimapIcon)
            {
                groundMinimapIcon.HideAll();
            }
            objective.SetJobIcon(cropDeliveryMinimapSprite, playerController);

            // Show the delivery trigger.
            PlayerVisibilityRenderer deliveryTriggerVisibility = cropDeliveryTrigger.gameObject.GetOrAddComponent<PlayerVisibilityRenderer>();
            if (deliveryTriggerVisibility)
            {
                deliveryTriggerVisibility.Show(playerController);
            }

            if (!cropDeliveryTrigger.GetComponentInChildren<PointingArrow>())
            {
                // An arrow is attached only if the trigger has none yet, because this code runs
                // each time job information arrives.
                PointingArrow.AttachCreateInstance(cropDeliveryTrigger.gameObject.transform,1.5f);
            }

            MinimapIcon minimapIcon = cropDeliveryTrigger.GetComponent<MinimapIcon>();
            if (!minimapIcon)
            {
                // A new icon is hidden from everyone and then shown only to this player further
                // down.
                minimapIcon = cropDeliveryTrigger.gameObject.AddComponent<MinimapIcon>();
                minimapIcon.SetIcon(cropDeliveryMinimapSprite, MinimapCategory.ActiveJob);
                minimapIcon.SetClampToMinimap(true);
                minimapIcon.HideAll();
            }

            WorldIcon worldIcon = cropDeliveryTrigger.gameObject.GetOrAddComponent<WorldIcon>();
            if (worldIcon)
            {
                worldIcon.SetSprite(cropDeliveryMinimapSprite);
                worldIcon.Show(playerController);
            }

            if(minimapIcon)
            {
                minimapIcon.Show(playerController);
            }


            // Update objective.
            string objectiveString = "Crops to deliver: " + jobInformation.harvestedCropBehaviours.Count + "\n Money: " + jobInformation.money;            
            objective.SetJobObjective(objectiveString, playerController);
            
            // Show each of the crops.
            for (int i = 0; i < jobInformation.harvestedCropBehaviours.Count; i++)
            {                
                // IDs whose objects cannot be found on this client are skipped.
                HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(jobInformation.harvestedCropBehaviours[i]);
                if (networkBehaviour)
                {
                    MinimapIcon cropIcon = networkBehaviour.gameObject.GetComponent<MinimapIcon>();
                    if (!cropIcon)
                    {
                        cropIcon = networkBehaviour.gameObject.AddComponent<MinimapIcon>();
                        cropIcon.HideAll(); // Make sure the havested crop is not visable in the minimap   
                    }
                    if (cropIcon)
                    {
                        cropIcon.Show(playerController);
                        cropIcon.SetIcon(havestedCropMinimapSprite, MinimapCategory.ActiveJob);
                        cropIcon.SetClampToMinimap(true);
                    }

                    PointingArrow pointArrow = networkBehaviour.GetComponentInChildren<PointingArrow>();
                    if (!pointArrow)
                    {
                        pointArrow = PointingArrow.AttachCreateInstance(networkBehaviour.gameObject.transform, 1.5f);
                    }
                    if(pointArrow)
                    {
                        pointArrow.Show(playerController);
                    }
                }
            }


        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    void ClientDeliveredCount(HawkNetReader reader, HawkRPCInfo info)
    {
        // The sound plays only when the count differs from the last one seen, so a repeated value
        // stays silent.
        int count = reader.ReadByte();
        if(count != clientDeliveredCount)
        {
            clientDeliveredCount = count;
            RuntimeManager.PlayOneShot(deliverSound, default);
        }
    }
}
