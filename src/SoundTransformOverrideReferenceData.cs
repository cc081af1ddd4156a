/*
 * Serializable pairing of a string key with a scene Transform.
 */
using System;
using UnityEngine;

#region PUBLIC_API
[Serializable]
public struct SoundTransformOverrideReferenceData
{
    public string key;
    public Transform transform;
}
#endregion
