/*
 * Use runs only on the server. It gathers everything on the DynamicObject layer inside the sphere
 * around collisionTransform and sorts the hits into loose pieces and finished burgers. Each of
 * them becomes BurgerModularPieceMessage entries and is then destroyed over the network. One
 * ConstructedBurger is spawned at spawnTransform and built from the collected list, after which
 * onBurgerCreated is raised. An empty tray changes nothing.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Burger machine: on use, the server takes every burger piece (and whole burger) in its tray and
/// spawns one ConstructedBurger from them. Pieces come out cooked; a burger put back in comes out
/// burnt (see ConstructedBurger.GetAdvanceMessage).
/// </summary>
[RequireComponent(typeof(GUIDComponent))]
public class BurgerOmatic : HawkNetworkBehaviour
{
    public Action<ConstructedBurger> onBurgerCreated;

    [SerializeField]
    private ConstructedBurger constructedBurgerPrefab;

    [SerializeField]
    private Transform spawnTransform;

    [SerializeField]
    private Transform collisionTransform;

    [SerializeField]
    private float collisionRadius = 1f;

    public void Use()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (!constructedBurgerPrefab || !spawnTransform || !collisionTransform)
        {
            return;
        }

        // Trigger colliders are ignored, so only solid colliders on the DynamicObject layer count.
        Collider[] colliders = Physics.OverlapSphere(collisionTransform.position, collisionRadius, LayerMask.GetMask("DynamicObject"), QueryTriggerInteraction.Ignore);

        // Sets keep each object once despite many colliders.
        HashSet<BurgerModularPiece> pieces = new HashSet<BurgerModularPiece>();
        HashSet<ConstructedBurger> burgers = new HashSet<ConstructedBurger>();
        for (int i = 0; i < colliders.Length; i++)
        {
            // Pieces are checked first, so a collider that resolves to a piece is never also
            // counted as a burger.
            BurgerModularPiece piece = colliders[i].GetComponentElseParent<BurgerModularPiece>();
            if (piece)
            {
                pieces.Add(piece);
                continue;
            }

            ConstructedBurger burger = colliders[i].GetComponentElseParent<ConstructedBurger>();
            if (burger)
            {
                burgers.Add(burger);
            }
        }

        // This list is captured by the spawn callback below and used once the new burger exists.
        HawkMessageList<BurgerModularPieceMessage> modularMessage = new HawkMessageList<BurgerModularPieceMessage>();
        foreach (BurgerModularPiece piece in pieces)
        {
            modularMessage.Add(piece.GetModularPieceMessage());
            DestroyNetworked(piece.GetComponent<DynamicObject>());
        }
        foreach (ConstructedBurger burger in burgers)
        {
            // A whole burger adds all of its pieces at once. For example, a burger holding three
            // pieces adds three entries.
            modularMessage.AddRange(burger.GetAdvanceMessage());
            DestroyNetworked(burger);
        }

        // With nothing in the tray both loops ran empty, so nothing was destroyed and no burger is
        // spawned.
        if (modularMessage.Count == 0)
        {
            return;
        }

        NetworkPrefab.SpawnNetworkPrefab(constructedBurgerPrefab.gameObject, x =>
        {
            // x can be null, for example when the spawn fails, so the component is only looked up
            // on a real object.
            ConstructedBurger burger = x ? x.GetComponent<ConstructedBurger>() : null;
            if (burger)
            {
                burger.ConstructBurger(modularMessage);
                onBurgerCreated?.Invoke(burger);
            }
        }, spawnTransform.position, spawnTransform.rotation);
    }

    private static void DestroyNetworked(DynamicObject dynamicObject)
    {
        // An object without a network object is left untouched, neither destroyed nor hidden.
        if (dynamicObject && dynamicObject.networkObject != null)
        {
            dynamicObject.networkObject.Destroy();
            // Hidden at once so it cannot be taken twice before the network destroy completes.
            dynamicObject.gameObject.SetActive(false);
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
