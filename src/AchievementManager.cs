/*
 * Queues achievement unlock and lock requests and applies them once the backend reports its data
 * is ready; the file also holds a small explosion-force helper struct. The first Unlock or Lock
 * call starts RequestAchievements, which asks the concrete subclass to load data. The subclass
 * calls OnHasAchievements when that data is ready, and from then on Update hands each queued token
 * to UpdateAchievementToken and clears the queue every frame. The shared Instance is created
 * lazily on a persistent GameObject, using the concrete type held in AchievementManagerType.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;
using Steamworks.Data;
using System.Linq;

public struct ExplodeData
{
    public Vector3 position;
    public float force;
    public float radius;
    public GameObject gameObject;

    /// <summary>
    /// A missing or destroyed rigidbody is skipped.
    /// </summary>
    public void ApplyForce(Rigidbody rigidbody)
    {
        if (!rigidbody)
        {
            return;
        }
        // The 3 is the upwards modifier, which lifts objects by treating the explosion as coming
        // from below its centre.
        rigidbody.AddExplosionForce(force, position, radius, 3f, ForceMode.Impulse);
    }

    /// <summary>
    /// Pushes away from the explosion centre with strength force * radius / distance: with force 10
    /// and radius 5, distance 10 gives 5 and distance 2.5 gives 20.
    /// </summary>
    public Vector3 CalculateExplosionForce(Transform transform)
    {
        Vector3 distance = transform.position - position;
        float distanceMagnitude = distance.magnitude;
        float explodeForce = force / (distanceMagnitude / radius);
        return distance.normalized * explodeForce;
    }


    /// <summary>
    /// Linear falloff clamped to the radius: with force 10 and radius 5, distance 2 gives 10 * (1 -
    /// 0.4) = 6, and anything at or beyond the radius gives 0.
    /// </summary>
    public float CalculateForce(Transform transform)
    {
        float distance = Vector3.Distance(transform.position, position);
        distance = Mathf.Clamp(distance, 0f, radius);
        float distNormalized = 1f - (distance / radius);
        return force * distNormalized;
    }
}

public abstract class AchievementManager : MonoBehaviour
{
    /// <summary>
    /// The subclass TouchInstance adds, such as LiteAchievementManager in place of the Steam one.
    /// </summary>
    static System.Type AchievementManagerType = typeof(SteamAchievementManager);
    /// <summary>
    /// Once set, TouchInstance no longer creates a manager while the application quits.
    /// </summary>
    private static bool bApplicationQuit = false;

    private static AchievementManager _instance = null;
    public static AchievementManager Instance
    {
        get
        {
            if (!_instance)
            {
                TouchInstance();
            }

            return _instance;
        }
    }
    public static bool InstanceExists
    {
        get
        {
            return _instance;
        }
    }

    public static void TouchInstance()
    {
        // DontDestroyOnLoad keeps the manager and its queued tokens across scene loads.
        if (_instance || bApplicationQuit)
        {
            return;
        }

        GameObject objAchievementManager = new GameObject("AchievementManager");
        _instance = (AchievementManager)objAchievementManager.AddComponent(AchievementManagerType);

        GameObject.DontDestroyOnLoad(objAchievementManager);
    }

    List<WobblyAchievementToken> tokens = new List<WobblyAchievementToken>();

    private bool bHasAchievements = false;
    /// <summary>
    /// This flag is never reset, so the backend request happens at most once per manager.
    /// </summary>
    private bool bHasRequested = false;


    protected virtual void OnEnable()
    {
    }
    protected virtual void OnDisable()
    {
    }
    private void Update()
    {
        // Until the data is ready, tokens just accumulate.
        if (bHasAchievements)
        {
            foreach(WobblyAchievementToken token in tokens)
            {
                // Tokens whose player controller is gone are dropped without being applied.
                if (token.playerController)
                {
                    UpdateAchievementToken(token);
                }
            }
            // Clearing after the loop also removes the skipped tokens, so each token is handled at
            // most once.
            tokens.Clear();
        }
    }
    private void OnApplicationQuit()
    {
        bApplicationQuit = true;
    }


    private void RequestAchievements()
    {
        if (bHasRequested)
        {
            return;
        }

        bHasAchievements = false;
        bHasRequested = true;

        OnRequestAchievements();
    }
    protected void OnHasAchievements()
    {
        bHasAchievements = true;
    }


    public virtual void UnlockAchievement(WobblyAchievement achievement, PlayerController playerController)
    {
        if (achievement == WobblyAchievement.NONE)
        {
            return;
        }

        RequestAchievements();

        WobblyAchievementToken token = new WobblyAchievementToken();
        token.bUnlock = true;
        token.achievement = achievement;
        token.playerController = playerController;
        tokens.Add(token);

        Debug.Log("Unlocking Achievement: " + achievement.ToString());
    }
    public virtual void LockAchievement(WobblyAchievement achievement, PlayerController playerController)
    {
        if (achievement == WobblyAchievement.NONE)
        {
            return;
        }

        RequestAchievements();

        WobblyAchievementToken token = new WobblyAchievementToken();
        token.bUnlock = false;
        token.achievement = achievement;
        token.playerController = playerController;
        tokens.Add(token);

        Debug.Log("Locking Achievement: " + achievement.ToString());
    }

    protected abstract void UpdateAchievementToken(WobblyAchievementToken token);
    protected abstract void OnRequestAchievements();
}

public class LiteAchievementManager : AchievementManager
{
    /// <summary>
    /// There is nothing to wait for, so readiness is reported at once and the next Update discards
    /// the tokens with no effect.
    /// </summary>
    protected override void OnRequestAchievements()
    {
        OnHasAchievements();
    }

    protected override void UpdateAchievementToken(WobblyAchievementToken token)
    {
    }
}

public class SteamAchievementManager : AchievementManager
{
    protected override void UpdateAchievementToken(WobblyAchievementToken token)
    {
        // The enum member's name is matched against the Steam identifier, so WobblyAchievement
        // names must equal the Steam API names.
        Achievement achievement = SteamUserStats.Achievements.FirstOrDefault(x => x.Identifier == token.achievement.ToString());
        if (token.bUnlock)
        {
            achievement.Trigger(true);
        }
        else
        {
            achievement.Clear();
        }
    }
    protected override void OnRequestAchievements()
    {
        // Removing the handler first keeps it subscribed only once, even if this runs again.
        SteamUserStats.OnUserStatsReceived -= OnRequestAchievementsCompleted;
        SteamUserStats.OnUserStatsReceived += OnRequestAchievementsCompleted;
        SteamUserStats.RequestCurrentStats();
    }

    private void OnRequestAchievementsCompleted(Steamworks.SteamId steamId, Steamworks.Result result)
    {
        // Readiness is reported whatever the Result, so tokens are processed even when the request
        // fails.
        SteamUserStats.OnUserStatsReceived -= OnRequestAchievementsCompleted;
        OnHasAchievements();
    }
}
