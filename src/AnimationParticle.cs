/*
 * Plays or stops particle effects by name. The inspector entries are loaded into a dictionary
 * keyed by particleName on the first Play or Stop call. Unknown names, and entries without a
 * particle instance, are ignored.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Individual particle data.
/// </summary>
[System.Serializable]
public class AnimationParticleData
{
    public string particleName;
    public BaseParticle particleInstance;
}

/// <summary>
/// Contains individual particle data.
/// </summary>
[DisallowMultipleComponent]
public class AnimationParticle : MonoBehaviour
{
    [SerializeField]
    private AnimationParticleData[] particleDatas;

    private Dictionary<string, AnimationParticleData> packagedData;
    private bool bBaked;

    private void Bake()
    {
        if (this.bBaked)
        {
            return;
        }

        // The flag is set before filling. If Add throws on a duplicate name, the dictionary stays
        // partial and baking is not retried.
        this.bBaked = true;
        this.packagedData = new Dictionary<string, AnimationParticleData>();

        // A null array leaves an empty dictionary, so every lookup misses.
        if (this.particleDatas != null)
        {
            for (int i = 0; i < this.particleDatas.Length; i++)
            {
                this.packagedData.Add(this.particleDatas[i].particleName, this.particleDatas[i]);
            }
        }
    }

    public void PlayParticle(string particleName)
    {
        this.Bake();

        if (this.packagedData.TryGetValue(particleName, out AnimationParticleData particleData))
        {
            if (particleData.particleInstance)
            {
                particleData.particleInstance.Play();
            }
        }
    }

    public void StopParticle(string particleName)
    {
        this.Bake();

        if (this.packagedData.TryGetValue(particleName, out AnimationParticleData particleData))
        {
            if (particleData.particleInstance)
            {
                particleData.particleInstance.Stop();
            }
        }
    }
}
