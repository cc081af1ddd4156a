/*
 * Turns water particle hits into mission variable changes. Collisions are detected only on the
 * server and throttled to one RPC every two seconds. The RPC handler checks the requirements and
 * applies completedVarSet when cutsceneRadius reports at least one player.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using HawkNetworking;

public class MissionCommonComponentWaterDamageCollision : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_WATER_COLLIDE;

    [SerializeField]
    private bool bRequiresActualWater = false;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private MissionCommonVarSetter[] completedVarSet;

    private float waterSendTime = 0;
    private const float ServerWaterColliderSend = 2f;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_WATER_COLLIDE = networkObject.RegisterRPC(ClientWaterCollide);
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
        {
            Debug.LogError(gameObject.name + " requires " + typeof(HawkNetworkBehaviour), gameObject);
        }
    }

    /// <summary>
    /// Unity calls this for particle collisions; hits are ignored until the network object exists,
    /// and on anything but the server.
    /// </summary>
    private void OnParticleCollision(GameObject other)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

       var waterComponent = other.GetComponentElseParent<IWaterDamage>();
        if (waterComponent != null)
        {
            // When bRequiresActualWater is set, the source must report IsActualWater; otherwise
            // any IWaterDamage source counts.
            if ((!bRequiresActualWater || (waterComponent.IsActualWater() && bRequiresActualWater)))
            {
                // Throttle example: hits at 3.0, 4.5 and 5.1 seconds send at 3.0 and 5.1. Because
                // waterSendTime starts at 0, hits in the first two seconds of game time are
                // dropped.
                if (Time.time - waterSendTime < ServerWaterColliderSend)
                {
                    return;
                }

                waterSendTime = Time.time;
                networkObject.SendRPC(RPC_CLIENT_WATER_COLLIDE);
            }
        }
    }

    private void ClientWaterCollide(HawkNetReader reader, HawkRPCInfo info)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return;
                }
            }
        }

        // Without cutsceneRadius assigned, or with no players from it, the setters are not
        // applied.
        if (cutsceneRadius)
        {
            var players = cutsceneRadius.GetPlayerControllers(true);

            if (players.Count > 0)
            {
                for (int i = 0; i < completedVarSet.Length; i++)
                {
                    completedVarSet[i].Apply();
                }
            }
        }
    }
}
