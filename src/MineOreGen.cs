/*
 * Pairs an ore prefab with a chance, which the inspector limits to 0 through 100, and an editor
 * color.
 */
using System;
using UnityEngine;

[Serializable]
public struct MineOreGen
{
    [SerializeField]
    public MineBreakableOre orePrefab;

    [SerializeField]
    [Range(0f, 100f)]
    public float chance;

    [SerializeField]
    public Color editorColor;
}
