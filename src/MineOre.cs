/*
 * Base component for mined ore pieces. It takes network start and RPC registration from the
 * required DynamicObject through callbacks and stores the network object. It carries the
 * MineOreData for the piece and by default plays the rock crush when the rock machine breaks it.
 * Subclasses override the virtual methods.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class MineOre : MonoBehaviour, IRockMachineBreakable
{
    [SerializeField]
    private MineOreData mineOreData;

    private DynamicObject dynamicObject;

    private HawkNetworking.HawkNetworkObject networkObject;

    private void Awake()
    {
        dynamicObject = GetComponent<DynamicObject>();
        // This is a MonoBehaviour, so it registers callbacks on DynamicObject to receive the
        // network lifecycle.
        dynamicObject.networkStart.AddCallback(NetworkStart);
        dynamicObject.registerRPCs.AddCallback(RegisterRPCs);
    }

    protected virtual void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
    }

    protected virtual void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public virtual void Break(RockMachine rockMachine)
    {
        if (rockMachine)
        {
            rockMachine.PlayCrushed(RockMachineCrush.Rock);
        }
    }

    public MineOreData GetMineOreData()
    {
        return mineOreData;
    }
}
