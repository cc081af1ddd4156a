/*
 * Maps string keys to transforms so that animation sound states can play from a named point
 * instead of the animator's root. The inspector array is turned into a dictionary lazily, on the
 * first lookup.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class SoundEmitterAnimation_SoundTransformOverrideReference : MonoBehaviour
{
    [SerializeField]
    SoundTransformOverrideReferenceData[] referenceDatas;

    Dictionary<string, Transform> baked = null;

    /// <summary>
    /// Builds the dictionary only once. A duplicate key makes Dictionary.Add throw, and a null
    /// array throws as well.
    /// </summary>
    void BakeAll()
    {
        if (baked != null)
            return;

        baked = new Dictionary<string, Transform>(referenceDatas.Length);
        for (var overrideReferenceDataIndex = 0; overrideReferenceDataIndex < referenceDatas.Length; overrideReferenceDataIndex++)
            baked.Add(referenceDatas[overrideReferenceDataIndex].key, referenceDatas[overrideReferenceDataIndex].transform);
    }

    public Transform Get(string key)
    {
        BakeAll();
        // An unknown key returns null, which callers treat as no override.
        if (baked.TryGetValue(key, out var overrideTransform))
            return overrideTransform;

        return null;
    }
}
