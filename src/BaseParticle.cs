using UnityEngine;

[System.Serializable]
public class BaseParticleInstance
{
    public Transform spawnTransform;
    public BaseParticle particlePrefab;

    [System.NonSerialized] private BaseParticle instance;

    public void PopPlayPush(SoundRoom soundRoom = SoundRoom.None)
    {
        if (spawnTransform && spawnTransform.gameObject.activeInHierarchy && particlePrefab)
        {
            ParticleManager.Instance.PopPlayPush(particlePrefab, spawnTransform.position, spawnTransform.rotation, 1, soundRoom);
        }
    }

    public void SetPlaying(bool bPlaying)
    {
        if (bPlaying) Play();
        else Stop();
    }

    public BaseParticle Pop()
    {
        if (instance)
        {
            Debug.LogError("Particle already exists, You need to Push");
            return instance;
        }

        instance = ParticleManager.Instance.Pop(particlePrefab);
        if (instance)
        {
            instance.transform.parent = spawnTransform;
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
        }

        return instance;
    }

    public void Push()
    {
        if (!instance) return;

        if (ParticleManager.InstanceExists)
        {
            ParticleManager.GetRawInstance().Push(particlePrefab, instance);
        }

        instance = null;
    }

    public void Play()
    {
        if (!instance) instance = Pop();
        if (instance) instance.Play();
    }

    public void Stop()
    {
        if (instance) instance.Stop();
    }

    public void StopAndClear()
    {
        if (instance)
        {
            instance.Stop();
            Push();
        }
    }
}


[System.Serializable]
public class PlayParticleTimerData
{
    [Tooltip("Amount of time till the particle is played again")]
    public float seconds;

    [Tooltip("Whether the particle should have a random offset based upon the seconds played")]
    public bool bRandom;

    [System.NonSerialized] public float playedTime;
}
