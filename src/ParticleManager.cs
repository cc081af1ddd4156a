using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools particle instances per prefab, so effects played often are not instantiated every time,
/// and replays the particles registered with a timer. Made on first use in each scene; the pooled
/// instances live under it.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.Game)]
public class ParticleManager : UnitySingleton<ParticleManager>
{
    /// <summary>
    /// Instances handed back per prefab. A pushed instance may still be playing; Pop only hands
    /// out one that is no longer alive.
    /// </summary>
    private Dictionary<BaseParticle, List<BaseParticle>> pools = new Dictionary<BaseParticle, List<BaseParticle>>();

    private Dictionary<BaseParticle, PlayParticleTimerData> timerParticles = new Dictionary<BaseParticle, PlayParticleTimerData>();

    /// <summary>
    /// Hands out an instance of the prefab, taken from the pool if one there is done, else a new
    /// one. It comes back at the prefab's scale and layer and plays its sound in soundRoom.
    /// </summary>
    public BaseParticle Pop(BaseParticle prefab, SoundRoom soundRoom = SoundRoom.None)
    {
        if (!prefab)
        {
            return null;
        }

        if (!pools.TryGetValue(prefab, out List<BaseParticle> pool))
        {
            pool = new List<BaseParticle>();
            pools.Add(prefab, pool);
        }

        BaseParticle instance = null;
        for (int i = pool.Count - 1; i >= 0; i--)
        {
            BaseParticle pooled = pool[i];
            if (!pooled)
            {
                // Destroyed with something it was parented to.
                pool.RemoveAt(i);
            }
            else if (!pooled.IsAlive())
            {
                instance = pooled;
                pool.RemoveAt(i);
                break;
            }
        }

        if (instance)
        {
            instance.transform.localScale = prefab.transform.localScale;
            instance.gameObject.layer = prefab.gameObject.layer;
        }
        else
        {
            instance = Instantiate(prefab, transform);
        }

        instance.SetSoundRoom(soundRoom);
        return instance;
    }

    /// <summary>
    /// Hands an instance back to the prefab's pool. It is not stopped: a playing instance plays on
    /// and is handed out again only once it is done.
    /// </summary>
    public void Push(BaseParticle prefab, BaseParticle instance)
    {
        if (!prefab || !instance)
        {
            return;
        }

        // Back under the manager, so the owner it was parented to can go without taking it along.
        instance.transform.SetParent(transform, true);

        if (!pools.TryGetValue(prefab, out List<BaseParticle> pool))
        {
            pool = new List<BaseParticle>();
            pools.Add(prefab, pool);
        }

        if (!pool.Contains(instance))
        {
            pool.Add(instance);
        }
    }

    public void PopPlayPush(BaseParticle prefab, Vector3 position, Quaternion rotation, float scale = 1.0f, SoundRoom soundRoom = SoundRoom.None)
    {
        PopPlayPush(prefab, position, rotation, Vector3.one * scale, soundRoom);
    }

    /// <summary>
    /// Plays a one-off effect at a place: scale multiplies the prefab's own scale.
    /// </summary>
    public void PopPlayPush(BaseParticle prefab, Vector3 position, Quaternion rotation, Vector3 scale, SoundRoom soundRoom = SoundRoom.None)
    {
        BaseParticle instance = Pop(prefab, soundRoom);
        if (instance)
        {
            instance.transform.SetPositionAndRotation(position, rotation);
            instance.transform.localScale = Vector3.Scale(prefab.transform.localScale, scale);
            instance.Play();
            Push(prefab, instance);
        }
    }

    /// <summary>
    /// Plays the particle again every timerData.seconds. With bRandom the first play comes at a
    /// random point within that time, so particles added together do not play in step.
    /// </summary>
    public void AddTimerParticle(BaseParticle baseParticle, PlayParticleTimerData timerData)
    {
        if (!baseParticle || timerData == null)
        {
            return;
        }

        timerData.playedTime = Time.time;
        if (timerData.bRandom)
        {
            timerData.playedTime -= Random.Range(0.0f, timerData.seconds);
        }

        timerParticles[baseParticle] = timerData;
    }

    public void RemoveTimerParticle(BaseParticle baseParticle)
    {
        timerParticles.Remove(baseParticle);
    }

    private void Update()
    {
        if (timerParticles.Count == 0)
        {
            return;
        }

        float time = Time.time;
        foreach (KeyValuePair<BaseParticle, PlayParticleTimerData> timerParticle in timerParticles)
        {
            BaseParticle baseParticle = timerParticle.Key;
            PlayParticleTimerData timerData = timerParticle.Value;
            if (baseParticle
                && baseParticle.gameObject.activeInHierarchy
                && (time - timerData.playedTime) >= timerData.seconds)
            {
                timerData.playedTime = time;
                baseParticle.Play();
            }
        }
    }
}
