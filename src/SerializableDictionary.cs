/*
 * Provides two serialization helpers. One is a color struct stored as four floats that converts
 * implicitly to and from Color. The other is an abstract Dictionary base that Unity can serialize:
 * before saving it copies its entries into parallel key and value lists, and after loading it
 * rebuilds the dictionary from them.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public struct SerializableColor
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color Color
    {
        get => new Color(r, g, b, a);
        set
        {
            r = value.r;
            g = value.g;
            b = value.b;
            a = value.a;
        }
    }

    public static implicit operator Color(SerializableColor instance)
    {
        return instance.Color;
    }

    public static implicit operator SerializableColor(Color color)
    {
        return new SerializableColor { Color = color };
    }
}

/// <summary>
/// A dictionary class that can be serialized by Unity so it can be used in the inspector.
/// </summary>
public abstract class SerializeableDictionary<TKey, TValue> :
Dictionary<TKey, TValue>, ISerializationCallbackReceiver
{
    [SerializeField, HideInInspector]
    private List<TKey> keyData = new List<TKey>();

    [SerializeField, HideInInspector]
    private List<TValue> valueData = new List<TValue>();

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        this.Clear();
        for (int i = 0; i < this.keyData.Count && i < this.valueData.Count; i++)
        {
            // Pairs are rebuilt up to the length of the shorter list, and because the indexer is
            // used, a repeated key keeps its last value instead of throwing.
            this[this.keyData[i]] = this.valueData[i];
        }
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
        this.keyData.Clear();
        this.valueData.Clear();

        // Both lists are refilled from the current entries in enumeration order, so keys and
        // values stay index-aligned.
        foreach (var kvp in this)
        {
            this.keyData.Add(kvp.Key);
            this.valueData.Add(kvp.Value);
        }
    }
}
