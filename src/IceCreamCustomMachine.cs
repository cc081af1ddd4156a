/*
 * Topping machine that adds sprinkles and sauce from a chosen IceCreamCustomData entry to nearby
 * ice cream scoops, and tints nearby characters with the sauce color. Use on the server validates
 * the request and locks the machine, and an RPC makes clients pick the entry's particle and fire
 * the "tUse" animation trigger. Animation events drive the rest: Animation_Play_Particle plays the
 * particle, stamps the time and, on the server, starts ApplySprinkles; Animation_End unlocks the
 * machine.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IceCreamCustomMachine : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_USE;

    [SerializeField]
    private IceCreamCustomData[] customsData;

    [SerializeField]
    private Transform collisionTransform;

    [SerializeField]
    private float collisionRadius = 1f;

    [SerializeField]
    private Animator animator;

    /// <summary>
    /// Cooldown in seconds, set from the chosen particle's longest duration.
    /// </summary>
    private float delayNext = 0f;

    /// <summary>
    /// Time the particle last started; with delayNext it gates Use, e.g. a start at 10 with delay
    /// 2.5 rejects Use until 12.5.
    /// </summary>
    private float time = 0f;

    /// <summary>
    /// Set by Use and cleared only by the Animation_End animation event.
    /// </summary>
    private bool bInUse;

    private BaseParticle nextParticle;

    /// <summary>
    /// Entry picked by the last accepted Use; ApplySprinkles receives it on the server.
    /// </summary>
    private int nextIndex;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_USE = networkObject.RegisterRPC(ClientUse);
    }

    private void Animation_End()
    {
        bInUse = false;
    }

    private void Animation_Play_Particle()
    {
        time = Time.time;

        if (nextParticle)
        {
            nextParticle.Play();
        }

        //Are we the server?
        if(networkObject != null && networkObject.IsServer())
        {
            StartCoroutine(ApplySprinkles(nextIndex));
        }
    }

    public void Use(int index)
    {
        if (customsData == null)
        {
            return;
        }

        if(index < 0 || customsData.Length == 0 || customsData.Length <= index)
        {
            return;
        }

        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bInUse)
        {
            return;
        }

        if((Time.time - time) < delayNext)
        {
            return;
        }

        nextIndex = index;
        bInUse = true;

        networkObject.SendRPC(RPC_CLIENT_USE, RPCRecievers.AllClients, (byte)index);
    }

    private IEnumerator ApplySprinkles(int index)
    {
        // Waits one second after the particle starts before reading overlaps.
        yield return new WaitForSeconds(1f);

        if (collisionTransform)
        {
            var colliders = Physics.OverlapSphere(collisionTransform.position, collisionRadius, LayerMask.GetMask("DynamicObject", "Ragdoll",
                "Default"), QueryTriggerInteraction.Ignore);

            HashSet<IceCreamScoopRenderer> iceCreamScoopRenderers = new HashSet<IceCreamScoopRenderer>();
            HashSet<CharacterCustomize> characterCustomizes = new HashSet<CharacterCustomize>();

            for (int i = 0; i < colliders.Length; i++)
            {
                // A collider counts as a scoop first; only without an IceCreamScoopRenderer is it
                // checked for a CharacterCustomize. The HashSets keep each target once across its
                // colliders.
                var scoopRenderer = colliders[i].GetComponentElseParent<IceCreamScoopRenderer>();
                if (scoopRenderer)
                {
                    iceCreamScoopRenderers.Add(scoopRenderer);
                }
                else
                {
                    var characterCustomize = colliders[i].GetComponentElseParent<CharacterCustomize>();
                    if (characterCustomize)
                    {
                        characterCustomizes.Add(characterCustomize);
                    }
                }
            }

            IceCreamCustomData customData = customsData[index];

            foreach (var scoopRenderer in iceCreamScoopRenderers)
            {
                var iceCreamData = scoopRenderer.GetIceCreamData();

                // Existing toppings stay: a scoop that already has sprinkles only gains sauce if
                // it lacked sauce, and the other way round.
                if(!iceCreamData.bHasSprinkles)
                {
                    iceCreamData.bHasRainbowSprinkles = customData.iceCreamData.bHasRainbowSprinkles;
                    iceCreamData.bHasSprinkles = customData.iceCreamData.bHasSprinkles;
                    iceCreamData.customSprinklesColor = customData.iceCreamData.customSprinklesColor;
                }

                if(!iceCreamData.bHasSauce)
                {
                    iceCreamData.bHasSauce = customData.iceCreamData.bHasSauce;
                    iceCreamData.iceCreamSauceColor = customData.iceCreamData.iceCreamSauceColor;
                }

                scoopRenderer.SetIceCreamData(iceCreamData, true);
            }

            // Characters are tinted only when the entry carries sauce.
            if(customData.iceCreamData.bHasSauce)
            {
                foreach(var characterCustomize in characterCustomizes)
                {
                    characterCustomize.SetCharacterColor(customData.iceCreamData.iceCreamSauceColor, true, 3f);
                }
            }
        }
    }

    private void ClientUse(HawkNetReader reader, HawkRPCInfo info)
    {
        byte index = reader.ReadByte();

        if (customsData == null)
        {
            return;
        }

        if (index < 0 || customsData.Length == 0 || customsData.Length <= index)
        {
            return;
        }

        var customData = customsData[index];
        // Cached for Animation_Play_Particle, which the animation calls later.
        nextParticle = customData.particle;
        if (nextParticle)
        {
            delayNext = nextParticle.GetLongestDuration();
        }

        if (animator)
        {
            animator.SetTrigger("tUse");
        }
    }

    private void OnDrawGizmosSelected()
    {
        if (collisionTransform)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(collisionTransform.position, collisionRadius);
        }
    }
}
