using HawkNetworking;
using UnityEngine;

/// <summary>
/// Shows a scoop's IceCreamData: flavour colour, sprinkles (plain coloured or rainbow) and sauce.
/// The server changes the data and sends it on to the clients.
/// </summary>
[DisallowMultipleComponent]
public class IceCreamScoopRenderer : HawkNetworkSubBehaviour
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private byte RPC_CLIENT_SET_ICE_CREAM_DATA;

    [SerializeField]
    private IceCreamData iceCreamData;

    [SerializeField]
    private Renderer scoopRenderer;
    [SerializeField]
    private Renderer sprinklesRenderer;
    [SerializeField]
    private Renderer rainbowSprinklesRenderer;
    [SerializeField]
    private Renderer sauceRenderer;

    private MaterialPropertyBlock propertyBlock;

    private void Awake()
    {
        UpdateVisuals();
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ICE_CREAM_DATA = networkObject.RegisterRPC(ClientSetIceCreamData);
    }

    public IceCreamData GetIceCreamData()
    {
        return iceCreamData;
    }

    /// <summary>
    /// bServerReplicate: the server also sends the data to every client, late joiners included.
    /// </summary>
    public void SetIceCreamData(IceCreamData iceCreamData, bool bServerReplicate = false)
    {
        this.iceCreamData = iceCreamData;
        UpdateVisuals();

        if (bServerReplicate && networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_ICE_CREAM_DATA, true, RPCRecievers.AllClients, iceCreamData.SerializeNonAlloc());
        }
    }

    private void UpdateVisuals()
    {
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }

        SetRenderer(scoopRenderer, true, iceCreamData.iceCreamColor);
        SetRenderer(sprinklesRenderer, iceCreamData.bHasSprinkles && !iceCreamData.bHasRainbowSprinkles, iceCreamData.customSprinklesColor);
        // Rainbow sprinkles keep their own colours.
        if (rainbowSprinklesRenderer)
        {
            rainbowSprinklesRenderer.enabled = iceCreamData.bHasSprinkles && iceCreamData.bHasRainbowSprinkles;
        }
        SetRenderer(sauceRenderer, iceCreamData.bHasSauce, iceCreamData.iceCreamSauceColor);
    }

    private void SetRenderer(Renderer renderer, bool bEnabled, Color color)
    {
        if (!renderer)
        {
            return;
        }

        renderer.enabled = bEnabled;
        renderer.GetPropertyBlock(propertyBlock);
        propertyBlock.SetColor(ColorId, color);
        renderer.SetPropertyBlock(propertyBlock);
    }

    private void ClientSetIceCreamData(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server applied the data when it sent it.
        if (networkObject.IsServer())
        {
            return;
        }

        SetIceCreamData(reader.ReadBytesAndSize().Deserialize<IceCreamData>());
    }
}
