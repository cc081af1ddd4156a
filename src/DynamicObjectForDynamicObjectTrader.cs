/*
 * Trades accepted dynamic objects for newly spawned ones. When something enters the exchange
 * trigger, the trader accepts it if its asset GUID is in the accepted list or it is a money bag of
 * an allowed type; fish bags also need a real fish. It then walks the spawn entries in order. The
 * first entry that spawns makes the offered object vanish, and an RPC tells every peer to play the
 * success sound. If no entry spawns, the offered object is left in place.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[System.Serializable]
internal class DynamicObjectForDynamicObjectTraderData
{
    [SerializeField]
    private AssetReference dynamicObjectPrefab;
    [SerializeField, Range(0f, 1f)]
    private float spawnChance = 1f;
    [SerializeField]
    private Transform spawnTransform;

    /// <summary>
    /// Returns true only when a spawn request was issued. A chance of 1 skips the roll; otherwise
    /// Random.value is compared inclusively, so a chance of 0.3 spawns on a roll of 0.25 and not on
    /// 0.31. A missing spawn transform or an invalid asset key also returns false.
    /// </summary>
    public bool Spawn(System.Action<HawkNetworkBehaviour> onSpawned)
    {
        if (spawnChance == 0f)
            return false;

        if ((spawnChance == 1f || Random.value <= spawnChance) && spawnTransform)
        {
            if (dynamicObjectPrefab.RuntimeKeyIsValid())
            {
                NetworkPrefab.SpawnNetworkPrefab(dynamicObjectPrefab, onSpawned, spawnTransform.position, spawnTransform.rotation);
                return true;
            }
        }

        return false;
    }
}

public class DynamicObjectForDynamicObjectTrader : HawkNetworkSubBehaviour
{
    #region Fields
    // NetworkBehaviour
    private byte RPC_CLIENT_EXCHANGE_SUCCESS;

    // Serialized Fields
    [SerializeField] private AssetReference[] acceptedDynamicObjectPrefabs;
    [SerializeField, EnumFlag] private MoneyType allowedMoneyTypes;
    [SerializeField] private DynamicObjectForDynamicObjectTraderData[] potentialSpawnData;
    [SerializeField] private ColliderTriggerEvent exchangeTrigger;
    [SerializeField, EventRef] private string exchangeSuccessSound;

    #endregion Fields

    #region NetworkBehaviour Methods
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_EXCHANGE_SUCCESS = networkObject.RegisterRPC(ClientExchangeSuccess);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        exchangeTrigger.onTriggerEnter.AddListener(OnExchangeTriggerEntered);
    }
    #endregion NetworkBehaviour Methods

    #region Exchange Trigger Methods
    private void OnExchangeTriggerEntered(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        // Inactive objects and ones without a network object are ignored.
        if (dynamicObject && dynamicObject.gameObject.activeInHierarchy && dynamicObject.networkObject != null)
        {
            bool bGoodForExchange = false;

            if (acceptedDynamicObjectPrefabs != null)
            {
                for (int i = 0; i < acceptedDynamicObjectPrefabs.Length; i++)
                {
                    if (acceptedDynamicObjectPrefabs[i].AssetGUID == dynamicObject.GetAssetIdRaw())
                    {
                        bGoodForExchange = true;
                        break;
                    }
                }
            }

            // Money is only considered when the GUID list did not already match and at least one
            // money flag is allowed.
            if (!bGoodForExchange && allowedMoneyTypes != 0)
            {
                MoneyBag moneyBag = dynamicObject.GetComponent<MoneyBag>();
                if (moneyBag && moneyBag.HasMoneyType(allowedMoneyTypes))
                {
                    if (moneyBag.GetMoneyType() == MoneyType.Fish)
                    {
                        FishingFish fish = dynamicObject.GetComponent<FishingFish>();
                        // A fish-type bag without a FishingFish component ends the handler without
                        // a trade.
                        if (!fish)
                            return;

                        bGoodForExchange = fish.IsAFish();
                    }
                    else
                    {
                        bGoodForExchange = true;
                    }
                }
            }

            if (potentialSpawnData != null & bGoodForExchange)
            {
                for (int i = 0; i < potentialSpawnData.Length; i++)
                {
                    // Spawn is given no callback, so the spawned object is not tracked here.
                    if (potentialSpawnData[i].Spawn(null))
                    {
                        // Destroy the current object
                        VanishComponent.VanishAndDestroy(dynamicObject.gameObject);

                        // We're done here
                        networkObject.SendRPC(RPC_CLIENT_EXCHANGE_SUCCESS, RPCRecievers.All);
                        return;
                    }
                }
            }

        }
    }
    #endregion Exchange Trigger Methods

    #region RPC Callbacks
    private void ClientExchangeSuccess(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        // Plays the sound at the trader's position when an event is set.
        if (!string.IsNullOrEmpty(exchangeSuccessSound))
        {
            RuntimeManager.PlayOneShot(exchangeSuccessSound, transform.position);
        }
    }
    #endregion RPC Callbacks
}
