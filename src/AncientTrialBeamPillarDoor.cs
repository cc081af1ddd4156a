/*
 * Opens and closes a door over the network, with an emissive glow fade and an animator bool. The
 * server calls SetOpen, which broadcasts the new state and applies it locally. Clients apply the
 * same state from the RPC, and the server ignores that RPC. Applying a state stops any running
 * glow coroutine and starts the matching sequence. A single property block holds the glow for
 * every door renderer.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class AncientTrialBeamPillarDoor : HawkNetworkBehaviour
{
    private static int Shader_PropertyID_EmissiveStrength = Shader.PropertyToID("_EmissiveStrength");

    [SerializeField]
    private Animator animator;

    [SerializeField]
    private Renderer[] doorRenderers;

    [SerializeField]
    private float maxGlow = 5f;

    [SerializeField]
    private int glowMaterialIndex = 1;

    private byte RPC_CLIENT_SET_OPEN;
    private bool bOpen;
    private MaterialPropertyBlock propertyBlock;
    private Coroutine glowAnimatedCoroutine;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    public void SetOpen(bool bOpen)
    {
        // Only the server changes the state, and a request matching the current state does
        // nothing.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (this.bOpen == bOpen)
        {
            return;
        }
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.All, bOpen);
        SetOpen_Internal(bOpen);
    }

    private void SetOpen_Internal(bool bOpen)
    {
        this.bOpen = bOpen;

        if (glowAnimatedCoroutine != null)
        {
            StopCoroutine(glowAnimatedCoroutine);
        }
        if (bOpen)
        {
            glowAnimatedCoroutine = StartCoroutine(SetOpen_GlowAnimated_Open());
        }
        else
        {
            glowAnimatedCoroutine = StartCoroutine(SetOpen_GlowAnimated_Close());
        }
    }

    private void SetOpen_Internal_Animation(bool bOpen)
    {
        if (animator)
        {
            animator.SetBool("bOpen", bOpen);
        }
    }

    private IEnumerator AnimateGlow(float targetGlow, float seconds)
    {
        float time = Time.time;
        float lerpTime = 0f;
        // The fade starts from the last glow written, so an interrupted fade continues from where
        // it stopped. For example, fading from 0 to 5 over 2 seconds gives 2.5 after 1 second.
        float currentGlow = GetGlow();
        while (lerpTime <= 1f)
        {
            yield return null;
            lerpTime = (Time.time - time) / seconds;
            float actualLerp = Mathf.Lerp(currentGlow, targetGlow, lerpTime);
            SetGlow(actualLerp);
        }
    }

    private IEnumerator SetOpen_GlowAnimated_Open()
    {
        // Opening clears the animator bool, fades the glow to maxGlow over 2 seconds, and only
        // then sets the bool, so the open animation follows the glow.
        SetOpen_Internal_Animation(false);
        yield return AnimateGlow(maxGlow, 2f);
        // Cleared once the fade completes, which marks that no glow sequence is running.
        glowAnimatedCoroutine = null;
        SetOpen_Internal_Animation(true);
    }

    private IEnumerator SetOpen_GlowAnimated_Close()
    {
        SetOpen_Internal_Animation(false);
        yield return AnimateGlow(maxGlow, 0f);
        glowAnimatedCoroutine = null;
    }

    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state in SetOpen, so here it skips the RPC to avoid
        // starting the sequence twice.
        if (networkObject.IsServer())
        {
            return;
        }
        bool bOpen = reader.ReadBoolean();
        SetOpen_Internal(bOpen);
    }

    private float GetGlow()
    {
        // The block is created on first read or first write, so either method can run first.
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }
        return propertyBlock.GetFloat(Shader_PropertyID_EmissiveStrength);
    }

    private void SetGlow(float glow)
    {
        if (propertyBlock == null)
            propertyBlock = new MaterialPropertyBlock();
        propertyBlock.SetFloat(Shader_PropertyID_EmissiveStrength, glow);
        if (doorRenderers != null)
        {
            for (int i = 0; i < doorRenderers.Length; i++)
            {
                // Every door renderer gets the same value, on the material at glowMaterialIndex
                // only.
                doorRenderers[i].SetPropertyBlock(propertyBlock, glowMaterialIndex);
            }
        }
    }
}
