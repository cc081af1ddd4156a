/*
 * Enables objects on the DynamicObject layer whose colliders touch a 50-unit sphere around a
 * player and whose IsAllowedToEnableDynamicObject returns true. It disables them after a full
 * round passes without any player finding them. Each physics step checks one player in turn. When
 * the turn returns to the first player, objects not found in the previous round are disabled and
 * the round's record is cleared. enabledDynamicObjects holds what is currently on, and
 * addedThisCycle holds what was seen this round.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, false, "", false, true)]
public class DynamicObjectEnableManager : UnitySingleton<DynamicObjectEnableManager>
{
    const float CheckRadius = 50f;

    HashSet<IDynamicObjectEnable> enabledDynamicObjects = new HashSet<IDynamicObjectEnable>();
    HashSet<IDynamicObjectEnable> addedThisCycle = new HashSet<IDynamicObjectEnable>();
    /// <summary>
    /// At most 50 overlaps are read per check, and colliders beyond that are not seen in that step.
    /// </summary>
    Collider[] colliderCache = new Collider[50];
    int playerIndex = 0;
    GameInstance gameInstance;
    int collisionMask;
    /// <summary>
    /// Created once in Start and reused by every RemoveWhere call.
    /// </summary>
    Predicate<IDynamicObjectEnable> disableUnusedThisCycleFunc;
    void Start()
    {
        disableUnusedThisCycleFunc = DisableUnusedThisCycle;
        gameInstance = GameInstance.Instance;
        collisionMask = LayerMask.GetMask(new string[] { "DynamicObject" });
    }
    void FixedUpdate()
    {
        UpdateEnabler();
    }
    void UpdateEnabler()
    {
        List<PlayerController> playerControllers = gameInstance.GetPlayerControllers();
        int numPlayers = playerControllers.Count;
        if (numPlayers == 0) return;

        // The modulo keeps the index in range when the player count drops between steps, and
        // wraps it back to 0 after the last player.
        playerIndex %= numPlayers;

        // With three players, steps check players 0, 1 and 2. The next step returns to 0 and first
        // disables anything none of the three found.
        if(playerIndex == 0)
        {
            DisableUnusedThisCycle();
        }
        Transform playerTransform = playerControllers[playerIndex].GetPlayerTransform();

        if (playerTransform)
        {
            int collisionCount = Physics.OverlapSphereNonAlloc(playerTransform.position, CheckRadius, colliderCache, collisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < collisionCount; i++)
            {
                IDynamicObjectEnable dynamicObjectEnable = colliderCache[i].GetComponentElseParent<IDynamicObjectEnable>();
                if (dynamicObjectEnable != null && dynamicObjectEnable.IsAllowedToEnableDynamicObject())
                {
                    addedThisCycle.Add(dynamicObjectEnable);
                    // Add returns false for an object already on, so EnableDynamicObject runs only
                    // on the change from off to on.
                    if(enabledDynamicObjects.Add(dynamicObjectEnable))
                    {
                        dynamicObjectEnable.EnableDynamicObject();
                    }
                }   
            }
        }

        playerIndex++;
    }
    void DisableUnusedThisCycle()
    {
        enabledDynamicObjects.RemoveWhere(disableUnusedThisCycleFunc);
        addedThisCycle.Clear();
    }
    bool DisableUnusedThisCycle(IDynamicObjectEnable dynamicObjectEnable)
    {
        // Returning true removes the object from enabledDynamicObjects. Only objects not seen this
        // round are disabled.
        if(!addedThisCycle.Contains(dynamicObjectEnable) && (UnityEngine.Object)dynamicObjectEnable)
        {
            dynamicObjectEnable.DisableDynamicObject();
            return true;
        }

        return false;
    }
}
