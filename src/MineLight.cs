/*
 * Mine lamp whose emissive material follows its Light each frame. Update copies the light colour,
 * times hdrValue, into a MaterialPropertyBlock on one material slot of lightRenderer. The spooky
 * state is set on the server through SetSpooky and reaches the animator's bSpooky bool through the
 * ClientSetSpooky RPC.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class MineLight : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_SPOOKY;

    /// <summary>
    /// Shader property id looked up once and shared by every lamp.
    /// </summary>
    private static int ShaderLightID = Shader.PropertyToID("_Light");

    [SerializeField]
    private MeshRenderer lightRenderer;

    [SerializeField]
    private Light light;

    [SerializeField]
    private int materialIndex;

    /// <summary>
    /// Multiplier on the light colour, so values above 1 give an HDR emission brighter than the
    /// light colour; with 2, a colour of 0.5 grey becomes 1.0.
    /// </summary>
    [SerializeField]
    private float hdrValue = 1f;

    private Animator animator;

    /// <summary>
    /// A property block changes this lamp's shader value without creating a material copy.
    /// </summary>
    private MaterialPropertyBlock propertyBlock;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
        propertyBlock = new MaterialPropertyBlock();
    }

    private void Update()
    {
        if (light)
        {
            SetMaterialLightColor(light.color);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_SPOOKY = networkObject.RegisterRPC(ClientSetSpooky);
    }

    public void SetSpooky(bool bSpooky)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            // Only the server sends, and receivers apply the change in ClientSetSpooky, so
            // SetSpooky never touches the animator directly.
            networkObject.SendRPC(RPC_CLIENT_SET_SPOOKY, true, RPCRecievers.AllBuffered, bSpooky);
        }
    }

    private void SetSpooky_Internal(bool bSpooky)
    {
        if (animator)
        {
            animator.SetBool("bSpooky", bSpooky);
        }
    }

    private void SetMaterialLightColor(Color color)
    {
        if (propertyBlock != null)
        {
            propertyBlock.SetColor(ShaderLightID, color * hdrValue);
            if (lightRenderer)
            {
                // materialIndex selects which material slot on the renderer gets the colour.
                lightRenderer.SetPropertyBlock(propertyBlock, materialIndex);
            }
        }
    }

    private void ClientSetSpooky(HawkNetReader reader, HawkRPCInfo info)
    {
        SetSpooky_Internal(reader.ReadBoolean());
    }
}
