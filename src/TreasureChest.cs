/*
 * Opens and closes a chest while players stand in its trigger, and on request spawns one networked
 * present per configured reward. Server-side trigger events drive SetChestOpen. SetChestOpen
 * animates the chest locally and broadcasts the new state, and clients replay it through
 * ClientSetOpen. The animator then calls the opening and closing events, which play the sound and
 * the particles. OnReward fans the presents out from the spawn point, and each present is matched
 * back to its reward entry by an index sent over an RPC that every peer, server included, handles.
 * The network object arrives through the Wardrobe's network-start callback, so server-only paths
 * do nothing until that callback has run.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One reward entry holds a GUID string, which OnValidate keeps unique, and the reward data handed
/// to the present spawned for this entry.
/// </summary>
[System.Serializable]
public class TreasureChestReward
{
    public string guid;

    public RewardData[] rewards;
}

[DisallowMultipleComponent]
[RequireComponent(typeof(Wardrobe))]
[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class TreasureChest : MonoBehaviour, IPresentCount
{
    /// <summary>
    /// These RPC ids are replaced by the values RegisterRPC returns, so they only mean something
    /// after the Wardrobe's registerRPCs callback has fired.
    /// </summary>
    private byte RPC_CLIENT_SET_OPEN = 0;
    private byte RPC_CLIENT_SET_PRESENT_DATA;

    [SerializeField]
    [EventRef]
    private string openSound = "event:/Objects/Objects_TreasureChestOpening";
    [SerializeField]
    [EventRef]
    private string closeSound = "event:/Objects/Objects_TreasureChestClosing";

    [SerializeField]
    private WobblyPlayerCharacterTrigger onCharacterTrigger;
    [SerializeField]
    private Present presentPrefab;
    [SerializeField]
    private TreasureChestReward[] rewards;
    [SerializeField]
    private Transform presentSpawn;
    [SerializeField]
    private ParticleSystem openParticle;

    /// <summary>
    /// Server-side list of the characters inside the trigger. A character that enters twice is
    /// added twice, and each exit removes only one entry.
    /// </summary>
    private List<PlayerCharacter> triggeringCharacters = new List<PlayerCharacter>();
    /// <summary>
    /// Presents spawned by this chest; their network objects are destroyed together with the chest.
    /// </summary>
    private List<Present> spawnedPresents = new List<Present>();

    private bool bOpen = false;
    private Wardrobe wardrobe;
    private HawkNetworkObject networkObject;

    /// <summary>
    /// Makes OnReward a one-time action on the server.
    /// </summary>
    private bool bHandledRewards = false;

    protected void Awake()
    {
        // Wardrobe is a required component; its callbacks supply the network object and the moment
        // to register RPCs.
        wardrobe = GetComponent<Wardrobe>();
        if(wardrobe)
        {
            wardrobe.networkStart.AddCallback(NetworkStart);
            wardrobe.registerRPCs.AddCallback(RegisterRPCs);
        }

        if(onCharacterTrigger)
        {
            // The trigger reports on the server, so open and close decisions are made there and
            // pushed to clients.
            onCharacterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
            onCharacterTrigger.onServerPlayerExit += OnServerPlayerExit;
        }
    }

    private void OnDestroy()
    {
        // The Unity null check skips presents that are already destroyed before their network
        // objects are destroyed.
        for(int i = 0; i < spawnedPresents.Count; i++)
        {
            if(spawnedPresents[i])
            {
                spawnedPresents[i].networkObject.Destroy();
            }
        }
    }

    private void OnValidate()
    {
        //Generate GUIDs for Rewards
        if(rewards != null)
        {
            List<string> guids = new List<string>();
            // Keeps every GUID non-empty and unique in the editor. An entry that is empty or
            // repeats an earlier one gets a fresh GUID. For example, "a", "a" and "" become "a", a
            // new GUID and another new GUID, so the first holder of a duplicate keeps it.
            foreach(TreasureChestReward reward in rewards)
            {
                string guid = reward.guid;
                if(guid is null || guid.Length == 0 || guids.Contains(guid))
                {
                    reward.guid = System.Guid.NewGuid().ToString();
                    guids.Add(reward.guid);
                }
                else
                {
                    guids.Add(reward.guid);
                }
            }
        }
    }

    protected void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
        RPC_CLIENT_SET_PRESENT_DATA = networkObject.RegisterRPC(ClientSetPresentData);
    }

    private void SpawnPresent(TreasureChestReward chestReward, float angle)
    {
        // Only the server spawns presents; clients receive them through the network spawn.
        if(networkObject is null || !networkObject.IsServer())
        {
            return;
        }

        if(presentPrefab == null)
        {
            return;
        }

        // Each present is placed at presentSpawn and turned by angle degrees about the spawn's own
        // up axis.
        NetworkPrefab.SpawnNetworkPrefab(presentPrefab.gameObject, (x) =>
        {
            if(x is Present present)
            {
                // The reward's index, found by reference, is what goes over the network, and each
                // peer looks up the entry in its own rewards array. The index is sent as a single
                // byte.
                int rewardIndex = System.Array.FindIndex(rewards, (reward) => reward == chestReward);
                if(rewardIndex >= 0)
                {
                    // With ServerAndOthers, the server also runs ClientSetPresentData, so the GUID
                    // and rewards are applied through one path on every peer.
                    networkObject.SendRPC(RPC_CLIENT_SET_PRESENT_DATA, RPCRecievers.ServerAndOthers, present.networkObject.GetNetworkID(), (byte)rewardIndex);
                }

                //Add to spawn table
                spawnedPresents.Add(present);
            }
        }, presentSpawn.position, presentSpawn.rotation * Quaternion.Euler(Vector3.up * angle), null, true, true, false, true);
    }

    public void OnReward()
    {
        // This flag is checked before the server test but only set after it, so calls made on
        // clients do not use up the single reward.
        if(bHandledRewards)
        {
            return;
        }

        if(networkObject is null || !networkObject.IsServer())
        {
            return;
        }

        bHandledRewards = true;

        if(rewards != null)
        {
            // A single reward points straight ahead, with no extra rotation.
            if(rewards.Length == 1)
            {
                SpawnPresent(rewards[0], 0.0f);
            }
            else
            {
                // Several rewards split a 180-degree arc into equal slices, and each present sits
                // at the centre of its slice. With 3 rewards the interval is 60 and the angles are
                // -60, 0 and 60; with 2 rewards they are -45 and 45.
                float interval = 180.0f / rewards.Length;
                for(int i = 0; i < rewards.Length; i++)
                {
                    TreasureChestReward reward = rewards[i];
                    // A null entry is skipped but keeps its slot, which leaves a gap in the fan.
                    if(reward is null)
                    {
                        continue;
                    }
                    float angle = (i + 1) * interval - 90.0f - interval * 0.5f;
                    SpawnPresent(reward, angle);
                }
            }
        }
    }

    //Animation Event
    public void OnChestOpening()
    {
        // Called from the animation, so the sound and particles follow the animator state that
        // SetChestOpen sets on the server and on clients alike.
        RuntimeManager.PlayOneShot(openSound, transform.position);
        if(openParticle)
        {
            openParticle.Play();
        }
    }

    //Animation Event
    public void OnChestClosing()
    {
        RuntimeManager.PlayOneShot(closeSound, transform.position);
        if(openParticle)
        {
            openParticle.Stop();
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        triggeringCharacters.Add(playerCharacter);
        // Any character entering opens the chest; SetChestOpen ignores calls that do not change
        // the state.
        SetChestOpen(true);
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        triggeringCharacters.Remove(playerCharacter);
        // The chest closes only when the last character leaves. Even then it stays open while the
        // wardrobe returns a driver controller, because that object converts to false only when
        // there is none.
        if(triggeringCharacters.Count == 0)
        {
            //Update states if there's no active driver
            bool bActiveDriver = wardrobe.GetDriverController();
            SetChestOpen(bActiveDriver);
        }
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public bool IsOpen()
    {
        return bOpen;
    }

    public int GetPresentCount()
    {
        // Counts every configured entry, null ones included.
        if(rewards == null)
        {
            return 0;
        }
        return rewards.Length;
    }

    public void GetPresentGUIDs(List<string> guids)
    {
        if(rewards != null)
        {
            // Appends to the caller's list in rewards order without clearing it first.
            foreach(TreasureChestReward reward in rewards)
            {
                guids.Add(reward.guid);
            }
        }
    }

    private void SetChestOpen(bool bOpen)
    {
        // Acting only on a change stops repeated calls from retriggering tMoving or sending the
        // RPC again.
        if(this.bOpen != bOpen)
        {
            this.bOpen = bOpen;
            Animator animator = GetComponent<Animator>();
            if(animator)
            {
                animator.SetBool("bOpen", bOpen);
                animator.SetTrigger("tMoving");
            }

            if(networkObject != null && networkObject.IsServer())
            {
                // Sent to All; ClientSetOpen drops the server's own copy because its state is
                // already set.
                networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.All, bOpen);
            }
        }
    }

    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        // On clients this call only animates, because the server check in SetChestOpen fails
        // there.
        SetChestOpen(reader.ReadBoolean());
    }

    private void ClientSetPresentData(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkObjecID = reader.ReadUInt32();
        // A byte read gives 0 to 255, so only the upper bound of the check can reject an index.
        int rewardIndex = reader.ReadByte();
        if(rewardIndex >= 0 && rewardIndex < rewards.Length)
        {
            TreasureChestReward reward = rewards[rewardIndex];
            // The present may not exist locally yet when this RPC arrives, so setting its GUID and
            // rewards waits until the network object with that id is available.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<Present>(networkObjecID, (x) =>
            {
                if(reward != null)
                {
                    GUIDComponent guidComponent = x.GetGUIDComponent();
                    if(guidComponent)
                    {
                        guidComponent.SetGUID(System.Guid.Parse(reward.guid));
                    }

                    x.SetRewards(reward.rewards);
                }
            }));
        }
    }
}
